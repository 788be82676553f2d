// Stand-in for Caliburn.Micro (not served on this NuGet): only the members EcoUpdater calls.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Caliburn.Micro
{
    /// <summary>
    /// cal:Message.Attach calls a public method of the element's DataContext when an event fires.
    /// Forms, several separated by ';': "Method", "Method($source)". The element's default event
    /// is used (Click for buttons and menu items, PasswordChanged, TextChanged, SelectionChanged,
    /// otherwise Loaded). $source passes the element.
    /// </summary>
    public static class Message
    {
        /// <summary>
        /// Only a bare method name or ($source) parses. Caliburn.Micro's [Event ...] = [Action ...]
        /// form, other special values such as $eventArgs, and literal parameters throw
        /// FormatException here.
        /// </summary>
        private static readonly Regex Pattern = new Regex(
            @"^\s*(?<method>\w+)\s*(?:\(\s*(?<source>\$source)?\s*\))?\s*$",
            RegexOptions.IgnoreCase);

        public static readonly DependencyProperty AttachProperty = DependencyProperty.RegisterAttached(
            "Attach", typeof(string), typeof(Message), new PropertyMetadata(null, OnAttachChanged));

        public static string GetAttach(DependencyObject d)
        {
            return (string)d.GetValue(AttachProperty);
        }

        public static void SetAttach(DependencyObject d, string value)
        {
            d.SetValue(AttachProperty, value);
        }

        private static void OnAttachChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = d as FrameworkElement;
            var text = e.NewValue as string;
            if (element == null || string.IsNullOrWhiteSpace(text))
                return;

            foreach (var part in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var match = Pattern.Match(part);
                if (!match.Success)
                    throw new FormatException($"Cannot parse Message.Attach \"{part}\".");

                var eventName = DefaultEvent(element);
                var eventInfo = element.GetType().GetEvent(eventName);
                if (eventInfo == null)
                    throw new InvalidOperationException($"{element.GetType().Name} has no event {eventName}.");

                var action = new ActionMessage(element, match.Groups["method"].Value, match.Groups["source"].Success);
                var invoke = typeof(ActionMessage).GetMethod(nameof(ActionMessage.Invoke));
                eventInfo.AddEventHandler(element, Delegate.CreateDelegate(eventInfo.EventHandlerType, action, invoke));
            }
        }

        private static string DefaultEvent(FrameworkElement element)
        {
            if (element is ButtonBase || element is MenuItem)
                return "Click";
            if (element is PasswordBox)
                return "PasswordChanged";
            if (element is TextBox)
                return "TextChanged";
            if (element is Selector)
                return "SelectionChanged";
            return "Loaded";
        }

        private class ActionMessage
        {
            private readonly FrameworkElement _source;
            private readonly string _methodName;
            private readonly bool _passSource;

            public ActionMessage(FrameworkElement source, string methodName, bool passSource)
            {
                _source = source;
                _methodName = methodName;
                _passSource = passSource;
            }

            /// <summary>
            /// A returned Task is not awaited, as with an async void method.
            /// </summary>
            public void Invoke(object sender, EventArgs e)
            {
                // Only this element's own DataContext is searched, and no Can guard is applied;
                // Caliburn.Micro walks up the element tree for a target and disables the element
                // while its guard is false.
                var target = _source.DataContext;
                if (target == null)
                    return;

                var method = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == _methodName && m.GetParameters().Length == (_passSource ? 1 : 0));
                if (method == null)
                    throw new MissingMethodException(target.GetType().FullName, _methodName);

                try
                {
                    method.Invoke(target, _passSource ? new object[] { _source } : new object[0]);
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
            }
        }
    }
}
