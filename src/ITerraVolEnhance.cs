/// <summary>
/// Hooks called around block generation, chunk building and vegetation creation for a chunk.
/// </summary>
public interface ITerraVolEnhance
{
    TerraVol.Block OnBlockGenerateBeforeInThread(TerraVol.Vector3i position);
    void OnChunkBuildBefore(Chunk chunk);
    void OnChunkBuildAfter(Chunk chunk);
    void CreateVegetation(Chunk chunk);
}
