// Stand-in for MaterialDesignThemes.Wpf DialogHost: shows a dialog's content modally over the
// host's own content. Show finds the host by Identifier and completes when the session is closed.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf
{
    public delegate void DialogOpenedEventHandler(object sender, DialogOpenedEventArgs eventArgs);

    public class DialogOpenedEventArgs : EventArgs
    {
        internal DialogOpenedEventArgs(DialogSession session)
        {
            Session = session;
        }

        public DialogSession Session { get; }
    }

    /// <summary>
    /// One opening of a DialogHost; ends when it is closed, by Close or by IsOpen = false.
    /// </summary>
    public class DialogSession
    {
        private readonly DialogHost _host;
        internal readonly TaskCompletionSource<object> Completion = new TaskCompletionSource<object>();

        internal DialogSession(DialogHost host)
        {
            _host = host;
        }

        public bool IsEnded { get; internal set; }

        public void Close(object parameter)
        {
            if (IsEnded)
                throw new InvalidOperationException("The dialog session has ended.");
            _host.EndSession(this, parameter);
        }
    }

    [TemplatePart(Name = DialogContentPartName, Type = typeof(ContentPresenter))]
    public class DialogHost : ContentControl
    {
        private const string DialogContentPartName = "PART_DialogContent";

        // Every host registers itself when created, so a host can be found before it is loaded
        // (a window places its dialog before it is shown).
        private static readonly List<WeakReference<DialogHost>> Hosts = new List<WeakReference<DialogHost>>();

        public static readonly DependencyProperty IdentifierProperty = DependencyProperty.Register(
            nameof(Identifier), typeof(object), typeof(DialogHost));

        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            nameof(IsOpen), typeof(bool), typeof(DialogHost),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsOpenChanged));

        private DialogSession _session;
        private object _dialogContent;
        private ContentPresenter _dialogPresenter;

        static DialogHost()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DialogHost), new FrameworkPropertyMetadata(typeof(DialogHost)));
        }

        public DialogHost()
        {
            lock (Hosts)
            {
                Hosts.RemoveAll(w => !w.TryGetTarget(out _));
                Hosts.Add(new WeakReference<DialogHost>(this));
            }
        }

        public object Identifier
        {
            get => GetValue(IdentifierProperty);
            set => SetValue(IdentifierProperty, value);
        }

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        /// <summary>
        /// Shows content on the host whose Identifier equals dialogIdentifier. The task completes
        /// with the value given to DialogSession.Close, or null when the host is closed otherwise.
        /// </summary>
        public static Task<object> Show(object content, object dialogIdentifier, DialogOpenedEventHandler openedEventHandler)
        {
            if (content == null)
                throw new ArgumentNullException(nameof(content));

            return FindHost(dialogIdentifier).Open(content, openedEventHandler);
        }

        private static DialogHost FindHost(object dialogIdentifier)
        {
            List<DialogHost> found = new List<DialogHost>();
            lock (Hosts)
            {
                foreach (WeakReference<DialogHost> reference in Hosts)
                {
                    if (reference.TryGetTarget(out DialogHost host) && host.CheckAccess() && Equals(host.Identifier, dialogIdentifier))
                        found.Add(host);
                }
            }

            if (found.Count == 0)
                throw new InvalidOperationException($"No DialogHost has the Identifier '{dialogIdentifier}'.");

            // A visible host wins over a loaded one, a loaded one over one whose view is gone;
            // among equals the newest one.
            return found.FindLast(h => h.IsVisible) ?? found.FindLast(h => h.IsLoaded) ?? found[found.Count - 1];
        }

        private Task<object> Open(object content, DialogOpenedEventHandler openedEventHandler)
        {
            if (IsOpen)
                throw new InvalidOperationException("The DialogHost is already open.");

            DialogSession session = new DialogSession(this);
            _session = session;
            SetDialogContent(content);
            IsOpen = true;

            openedEventHandler?.Invoke(this, new DialogOpenedEventArgs(session));
            return session.Completion.Task;
        }

        internal void EndSession(DialogSession session, object result)
        {
            if (_session != session)
                return;

            _session = null;
            session.IsEnded = true;
            IsOpen = false;
            SetDialogContent(null);
            session.Completion.TrySetResult(result);
        }

        private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DialogHost host = (DialogHost)d;
            if (!(bool)e.NewValue && host._session != null)
                host.EndSession(host._session, null);
        }

        private void SetDialogContent(object content)
        {
            _dialogContent = content;
            if (_dialogPresenter != null)
                _dialogPresenter.Content = content;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (_dialogPresenter != null)
                _dialogPresenter.Content = null;
            _dialogPresenter = GetTemplateChild(DialogContentPartName) as ContentPresenter;
            if (_dialogPresenter != null)
                _dialogPresenter.Content = _dialogContent;
        }
    }
}
