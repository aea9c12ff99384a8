/// <summary>
/// Contract for objects that receive an AttachToHighway instance through a single update call.
/// </summary>
public interface IAttachToHighwayPostUpdater
{
    void Update_PostAttachToHighway(AttachToHighway attachToHighway);
}
