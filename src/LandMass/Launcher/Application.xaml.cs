using System.Windows;

namespace LandMass.Launcher;

public partial class App : Application
{
}
