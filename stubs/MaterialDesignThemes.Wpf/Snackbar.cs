// Stand-in for MaterialDesignThemes.Wpf Snackbar, SnackbarMessage and SnackbarMessageQueue: a bar
// that shows one message at a time; the queue shows each enqueued message for its duration or
// until its action button is pressed.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MaterialDesignThemes.Wpf
{
    public class Snackbar : Control
    {
        public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register(
            nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
            new PropertyMetadata(null, OnMessageQueueChanged));

        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(
            nameof(Message), typeof(SnackbarMessage), typeof(Snackbar));

        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            nameof(IsActive), typeof(bool), typeof(Snackbar),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsActiveChanged));

        static Snackbar()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Snackbar), new FrameworkPropertyMetadata(typeof(Snackbar)));
        }

        public SnackbarMessageQueue MessageQueue
        {
            get => (SnackbarMessageQueue)GetValue(MessageQueueProperty);
            set => SetValue(MessageQueueProperty, value);
        }

        public SnackbarMessage Message
        {
            get => (SnackbarMessage)GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        public bool IsActive
        {
            get => (bool)GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }

        private static void OnMessageQueueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Snackbar snackbar = (Snackbar)d;
            (e.OldValue as SnackbarMessageQueue)?.Detach(snackbar);
            (e.NewValue as SnackbarMessageQueue)?.Attach(snackbar);
        }

        private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(bool)e.NewValue)
                ((Snackbar)d).MessageQueue?.OnSnackbarDeactivated((Snackbar)d);
        }
    }

    [TemplatePart(Name = ActionButtonPartName, Type = typeof(ButtonBase))]
    public class SnackbarMessage : ContentControl
    {
        private const string ActionButtonPartName = "PART_ActionButton";

        private object _actionContent;
        private Action _actionHandler;
        private ButtonBase _actionButton;

        static SnackbarMessage()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SnackbarMessage), new FrameworkPropertyMetadata(typeof(SnackbarMessage)));
        }

        /// <summary>
        /// The library's SnackbarMessage has a public ActionContent property and raises
        /// ActionClick; this stub keeps the label and handler private and sets them only through
        /// this method.
        /// </summary>
        internal void SetAction(object actionContent, Action actionHandler)
        {
            _actionContent = actionContent;
            _actionHandler = actionHandler;
            UpdateActionButton();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (_actionButton != null)
                _actionButton.Click -= ActionButton_Click;
            _actionButton = GetTemplateChild(ActionButtonPartName) as ButtonBase;
            if (_actionButton != null)
                _actionButton.Click += ActionButton_Click;
            UpdateActionButton();
        }

        private void UpdateActionButton()
        {
            if (_actionButton == null)
                return;
            _actionButton.Content = _actionContent;
            _actionButton.Visibility = _actionContent == null ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            _actionHandler?.Invoke();
        }
    }

    public class SnackbarMessageQueue
    {
        private sealed class Entry
        {
            public object Content;
            public object ActionContent;
            public Action ActionHandler;
        }

        private readonly TimeSpan _messageDuration;
        private readonly Queue<Entry> _pending = new Queue<Entry>();
        private readonly object _sync = new object();
        private Snackbar _snackbar;
        private bool _running;
        private TaskCompletionSource<bool> _current;

        public SnackbarMessageQueue(TimeSpan messageDuration)
        {
            _messageDuration = messageDuration;
        }

        /// <summary>
        /// Queues a message; actionContent labels the action button and actionHandler runs when
        /// it is pressed, which also ends the message.
        /// </summary>
        public void Enqueue(object content, object actionContent, Action actionHandler)
        {
            if (content == null)
                throw new ArgumentNullException(nameof(content));

            lock (_sync)
                _pending.Enqueue(new Entry { Content = content, ActionContent = actionContent, ActionHandler = actionHandler });
            StartIfIdle();
        }

        /// <summary>Drops the waiting messages and ends the one being shown.</summary>
        public void Clear()
        {
            TaskCompletionSource<bool> current;
            lock (_sync)
            {
                _pending.Clear();
                current = _current;
            }
            current?.TrySetResult(false);
        }

        internal void Attach(Snackbar snackbar)
        {
            lock (_sync)
                _snackbar = snackbar;
            StartIfIdle();
        }

        internal void Detach(Snackbar snackbar)
        {
            TaskCompletionSource<bool> current = null;
            lock (_sync)
            {
                if (_snackbar != snackbar)
                    return;
                _snackbar = null;
                current = _current;
            }
            current?.TrySetResult(false);
        }

        internal void OnSnackbarDeactivated(Snackbar snackbar)
        {
            TaskCompletionSource<bool> current;
            lock (_sync)
                current = _snackbar == snackbar ? _current : null;
            current?.TrySetResult(false);
        }

        private void StartIfIdle()
        {
            Snackbar snackbar;
            lock (_sync)
            {
                if (_running || _snackbar == null || _pending.Count == 0)
                    return;
                _running = true;
                snackbar = _snackbar;
            }
            snackbar.Dispatcher.InvokeAsync(() => ShowPendingAsync(snackbar));
        }

        // Runs on the snackbar's dispatcher; shows the messages one after another.
        private async Task ShowPendingAsync(Snackbar snackbar)
        {
            while (true)
            {
                Entry entry;
                TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
                lock (_sync)
                {
                    if (_snackbar != snackbar || _pending.Count == 0)
                    {
                        _running = false;
                        _current = null;
                        break;
                    }
                    entry = _pending.Dequeue();
                    _current = done;
                }

                SnackbarMessage message = new SnackbarMessage { Content = entry.Content };
                message.SetAction(entry.ActionContent, () =>
                {
                    entry.ActionHandler?.Invoke();
                    done.TrySetResult(true);
                });
                snackbar.Message = message;
                snackbar.IsActive = true;

                // A message ends only by its action, Clear, detaching or deactivation, or after
                // the full duration; the library's queue also holds the time while the mouse is
                // over the bar.
                await Task.WhenAny(done.Task, Task.Delay(_messageDuration));

                lock (_sync)
                    _current = null;
                snackbar.IsActive = false;
            }

            // A message enqueued for another snackbar while this one was finishing.
            StartIfIdle();
        }
    }
}
