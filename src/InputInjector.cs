namespace DalreRo;

/// <summary>Placeholder: remote input injection that issue 5 writes.</summary>
public static class InputInjector
{
    public static void ReleaseAll() => throw new NotImplementedException();
}
