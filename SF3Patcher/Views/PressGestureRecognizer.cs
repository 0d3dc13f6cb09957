/*
 * Xamarin.Forms gesture recognizer that, when a platform renderer calls SendTapped, runs a
 * bindable command and then raises the Pressed event. Command and CommandParameter are bindable
 * properties so XAML bindings can set them.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;

using Xamarin.Forms;

namespace SF3Patcher.Views
{
    public class PressGestureRecognizer : GestureRecognizer
    {
        public static readonly BindableProperty CommandProperty =
          BindableProperty.Create(nameof(Command), typeof(ICommand),
          typeof(PressGestureRecognizer), null);

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public static readonly BindableProperty CommandParameterProperty =
          BindableProperty.Create(nameof(CommandParameter), typeof(object),
          typeof(PressGestureRecognizer), null);

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public event EventHandler Pressed;

        /// <summary>
        /// Runs Command only when it is set and CanExecute returns true for the parameter, but
        /// raises Pressed in every case, passing the pressed view as sender and the parameter
        /// wrapped in TappedEventArgs.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void SendTapped(View sender)
        {
            // Reads the bound command once, so the null check and the execution use the same
            // instance.
            var command = Command;

            if (command != null && command.CanExecute(CommandParameter))
            {
                command.Execute(CommandParameter);
            }

            Pressed?.Invoke(sender, new TappedEventArgs(CommandParameter));
        }
    }
}
