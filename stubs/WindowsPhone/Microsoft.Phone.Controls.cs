// Stand-in for the phone platform: the frame, pages, the browser control and the message box.
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Xml;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationFrame : FrameworkElement
    {
        public Uri CurrentSource { get; private set; }

        public object Content { get; private set; }

        /// <summary>
        /// Creates the page whose XAML the "/Assembly;component/Page.xaml" address names, by its
        /// x:Class, shows it and raises Loaded on it and its elements.
        /// </summary>
        public void Navigate(Uri source)
        {
            string[] parts = source.OriginalString.TrimStart('/').Split(new string[] { ";component/" }, StringSplitOptions.None);
            Assembly assembly = Assembly.Load(new AssemblyName(parts[0]));
            string className;
            using (XmlReader reader = XmlReader.Create(assembly.GetManifestResourceStream(parts[1])))
            {
                reader.MoveToContent();
                className = reader.GetAttribute("Class", "http://schemas.microsoft.com/winfx/2006/xaml");
            }
            // Builds and shows the page and raises Loaded before returning; the phone's frame
            // navigates asynchronously.
            PhoneApplicationPage page = (PhoneApplicationPage)Activator.CreateInstance(assembly.GetType(className));

            this.CurrentSource = source;
            this.Content = page;
            page.OnNavigatedTo(new NavigationEventArgs());

            page.RaiseLoaded();
            Grid root = page.Content as Grid;
            if (root != null)
            {
                root.RaiseLoaded();
                foreach (UIElement child in root.Children)
                {
                    ((FrameworkElement)child).RaiseLoaded();
                }
            }
        }

        public void GoBack()
        {
            PhoneApplicationPage page = this.Content as PhoneApplicationPage;
            if (page != null)
            {
                page.OnNavigatingFrom(new NavigatingCancelEventArgs());
            }
            // Only clears the page in this stub; the phone's frame returns to the previous page of
            // its back stack.
            this.Content = null;
            this.CurrentSource = null;
        }

        /// <summary>
        /// Host action: the user presses the back key.
        /// </summary>
        public void PressBackKey()
        {
            PhoneApplicationPage page = this.Content as PhoneApplicationPage;
            CancelEventArgs e = new CancelEventArgs();
            if (page != null)
            {
                page.OnBackKeyPress(e);
            }
            if (!e.Cancel)
            {
                this.GoBack();
            }
        }
    }

    public class PhoneApplicationPage : FrameworkElement
    {
        public UIElement Content { get; set; }

        protected internal virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected internal virtual void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
        }

        protected internal virtual void OnBackKeyPress(CancelEventArgs e)
        {
        }
    }

    public class NavigatingEventArgs : EventArgs
    {
    }

    public class NotifyEventArgs : EventArgs
    {
        public string Value { get; private set; }

        public NotifyEventArgs(string value)
        {
            this.Value = value;
        }
    }

    public class WebBrowser : FrameworkElement
    {
        public bool IsScriptEnabled { get; set; }

        public Uri Source { get; set; }

        public event EventHandler<NavigatingEventArgs> Navigating;
        public event EventHandler<NavigationEventArgs> Navigated;
        public event EventHandler<NavigationEventArgs> LoadCompleted;
        public event EventHandler<NavigationFailedEventArgs> NavigationFailed;
        public event EventHandler<NotifyEventArgs> ScriptNotify;

        /// <summary>
        /// Loads the page with a GET; a failed GET raises NavigationFailed.
        /// </summary>
        public void Navigate(Uri uri)
        {
            this.Source = uri;
            if (this.Navigating != null)
            {
                this.Navigating(this, new NavigatingEventArgs());
            }

            try
            {
                using (HttpClient http = new HttpClient())
                {
                    // Only fetches the page text, with no rendering or script, and blocks until
                    // done; on the phone Navigate returns at once and raises its events later.
                    http.GetStringAsync(uri).GetAwaiter().GetResult();
                }
            }
            catch (Exception)
            {
                if (this.NavigationFailed != null)
                {
                    this.NavigationFailed(this, new NavigationFailedEventArgs());
                }
                return;
            }

            if (this.Navigated != null)
            {
                this.Navigated(this, new NavigationEventArgs());
            }
            if (this.LoadCompleted != null)
            {
                this.LoadCompleted(this, new NavigationEventArgs());
            }
        }

        public object InvokeScript(string scriptName, params string[] args)
        {
            // Always null here and no script runs; on the phone this calls the page's named script
            // function and returns its result.
            return null;
        }

        /// <summary>
        /// Host action: the page's script calls window.external.notify(value).
        /// </summary>
        public void Notify(string value)
        {
            if (this.ScriptNotify != null)
            {
                this.ScriptNotify(this, new NotifyEventArgs(value));
            }
        }
    }

    public enum CustomMessageBoxResult
    {
        LeftButton,
        RightButton,
        None
    }

    public class DismissedEventArgs : EventArgs
    {
        public CustomMessageBoxResult Result { get; private set; }

        public DismissedEventArgs(CustomMessageBoxResult result)
        {
            this.Result = result;
        }
    }

    public class CustomMessageBox
    {
        public string Caption { get; set; }
        public string Message { get; set; }
        public object LeftButtonContent { get; set; }
        public object RightButtonContent { get; set; }

        public event EventHandler<DismissedEventArgs> Dismissed;

        /// <summary>
        /// Prints the box and reads the user's answer from standard input: 1 the left button, 2
        /// the right one, anything else no button.
        /// </summary>
        public void Show()
        {
            Console.WriteLine("[" + this.Caption + "] " + this.Message);
            Console.WriteLine("1: " + this.LeftButtonContent + "  2: " + this.RightButtonContent);
            // Blocks on standard input before raising Dismissed; the phone's Show returns at once
            // and raises Dismissed when the user answers.
            string answer = Console.ReadLine();
            CustomMessageBoxResult result = CustomMessageBoxResult.None;
            if (answer == "1")
            {
                result = CustomMessageBoxResult.LeftButton;
            }
            else if (answer == "2")
            {
                result = CustomMessageBoxResult.RightButton;
            }
            if (this.Dismissed != null)
            {
                this.Dismissed(this, new DismissedEventArgs(result));
            }
        }
    }
}
