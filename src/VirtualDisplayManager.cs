namespace DalreRo;

/// <summary>Placeholder: the virtual display that issue 5 writes.</summary>
public static class VirtualDisplayManager
{
    public static IReadOnlyList<(int Width, int Height)> SupportedModes() => throw new NotImplementedException();
    public static void Release() => throw new NotImplementedException();
}
