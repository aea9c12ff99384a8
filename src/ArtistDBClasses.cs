/// <summary>
/// Serializable wrapper around an int array, plus an artist record holding a name.
/// </summary>
[System.Serializable]
public class ArrayIndexes
{
    public int[] indexes;
}

public class Artist
{
    public string Name;
}
