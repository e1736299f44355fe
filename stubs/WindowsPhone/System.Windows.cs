// Stand-in for the phone platform: application, elements, dispatcher, navigation arguments and resources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Resources;
using System.Windows.Threading;

namespace System.Windows
{
    public class Application
    {
        public static Application Current { get; private set; }

        public UIElement RootVisual { get; set; }

        public SilverlightHost Host { get; private set; }

        public Application()
        {
            this.Host = new SilverlightHost();
            Current = this;
        }

        /// <summary>
        /// Opens the file of that relative name in the app's folder; null when there is none.
        /// </summary>
        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            // Reads a plain file beside the app's binaries; the phone reads the resource from the
            // app package.
            string path = Path.Combine(AppContext.BaseDirectory, uriResource.OriginalString);
            if (!File.Exists(path))
            {
                return null;
            }
            return new StreamResourceInfo(File.OpenRead(path));
        }
    }

    public class Deployment
    {
        public static readonly Deployment Current = new Deployment();

        public Dispatcher Dispatcher { get; private set; }

        private Deployment()
        {
            this.Dispatcher = new Dispatcher();
        }
    }

    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public class UIElement
    {
        public Visibility Visibility { get; set; }
    }

    public class FrameworkElement : UIElement
    {
        public event EventHandler<RoutedEventArgs> Loaded;

        public object DataContext { get; set; }

        public Dispatcher Dispatcher
        {
            get { return Deployment.Current.Dispatcher; }
        }

        internal void RaiseLoaded()
        {
            if (this.Loaded != null)
            {
                this.Loaded(this, new RoutedEventArgs());
            }
        }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public Content Content { get; private set; }

        public SilverlightHost()
        {
            this.Content = new Content();
        }
    }

    /// <summary>
    /// A fixed screen size.
    /// </summary>
    public class Content
    {
        public double ActualWidth
        {
            get { return 480; }
        }

        public double ActualHeight
        {
            get { return 800; }
        }
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        /// <summary>
        /// Runs the action at once on the calling thread.
        /// </summary>
        public void BeginInvoke(Action action)
        {
            // The phone's BeginInvoke instead queues the action for the UI thread and returns
            // before it runs.
            action();
        }
    }
}

namespace System.Windows.Controls
{
    public class Grid : FrameworkElement
    {
        public List<UIElement> Children { get; private set; }

        public Grid()
        {
            this.Children = new List<UIElement>();
        }
    }

    public class ProgressBar : FrameworkElement
    {
        public bool IsIndeterminate { get; set; }
    }
}

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
    }

    public class NavigatingCancelEventArgs : EventArgs
    {
    }

    public class NavigationFailedEventArgs : EventArgs
    {
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public Stream Stream { get; private set; }

        public StreamResourceInfo(Stream stream)
        {
            this.Stream = stream;
        }
    }
}
