using System.Windows;

namespace T2Xpert
{
    /// <summary>
    /// Xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class App : Application
    {
    }
}
