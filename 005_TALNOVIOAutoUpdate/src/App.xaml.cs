using AutoUpdateDataAPI;
using System.Windows;

namespace TALNOVIO.AutoUpdate
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }

}
