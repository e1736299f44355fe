// Stands in for the part that the phone build generates from ZenbedorBrowser.xaml.
using System.Windows.Controls;
using Microsoft.Phone.Controls;

namespace FendaRio
{
    public partial class ZenbedorBrowser
    {
        internal Grid LayoutRoot;
        internal WebBrowser ZenbedorWebBrowser;
        internal ProgressBar loadingBar;

        private void InitializeComponent()
        {
            this.LayoutRoot = new Grid();
            this.ZenbedorWebBrowser = new WebBrowser();
            this.ZenbedorWebBrowser.IsScriptEnabled = true;
            this.loadingBar = new ProgressBar();
            this.loadingBar.IsIndeterminate = true;
            this.LayoutRoot.Children.Add(this.ZenbedorWebBrowser);
            this.LayoutRoot.Children.Add(this.loadingBar);
            this.Content = this.LayoutRoot;
        }
    }
}
