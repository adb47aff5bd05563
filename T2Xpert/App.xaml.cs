using System.Windows;
using System.Windows.Threading;

namespace T2Xpert
{
    /// <summary>
    /// Xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class App : Application
    {
    }
}
