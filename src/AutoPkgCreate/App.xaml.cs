using System.Windows;

namespace AutoPkgCreate
{
    public partial class App : Application
    {
    }
}
