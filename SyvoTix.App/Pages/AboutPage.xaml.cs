/*
 * Displays the executing assembly's version on the About page.
 */
using SyvoTix.App.Services;
using System.Reflection;
using System.Windows.Controls;

namespace SyvoTix.App.Pages;

public partial class AboutPage : BasePage
{
    public AboutPage()
    {
        InitializeComponent();
        var ver = Assembly.GetExecutingAssembly().GetName().Version;
        // A null version shows v1.0.0; the revision part is omitted.
        TxtVersion.Text = $"v{ver?.Major ?? 1}.{ver?.Minor ?? 0}.{ver?.Build ?? 0}";
    }
}
