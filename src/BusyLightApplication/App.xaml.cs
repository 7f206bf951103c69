using Busylight;
using System.Windows;
using BusyLightApplication.Utillies;
using Microsoft.Identity.Client;

namespace BusyLightApplication
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
