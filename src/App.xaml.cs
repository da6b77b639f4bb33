using System.Windows;

namespace TalmeRix;

public partial class App : Application
{
}
