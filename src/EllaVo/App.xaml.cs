using System.Windows;

namespace EllaVo
{
    public partial class App : Application
    {
    }
}
