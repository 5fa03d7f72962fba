using System.Windows;

namespace DalreRo;

/// <summary>Placeholder: the start that issue 9 writes.</summary>
public partial class App : Application
{
}
