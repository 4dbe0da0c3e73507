// Stand-in for the host application's dialog view models (message box with a default timer) and its command class.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.ViewModels;

namespace Maps.Plugins.ViewModels
{
    /// <summary>A named command that runs an action.</summary>
    public class MapsCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Func<object, bool> canExecute;

        public MapsCommand(Action<object> execute, string name = null, Func<object, bool> canExecute = null)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => canExecute == null || canExecute(parameter);

        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
                execute(parameter);
        }
    }
}

namespace Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.MessageDialog
{
    /// <summary>
    /// A message box that answers its default button by itself when its timer runs out. The stand-in
    /// has no window: ShowDialog prints the message to Console.Out and the timer runs out at once, so
    /// the default button answers: the custom button marked isDefault (its command runs), else the
    /// preset's first button (Ok or Yes).
    /// </summary>
    public class MessageDialogWithDefaultTimerViewModel
    {
        private sealed class CustomButton
        {
            public string Text;
            public ICommand Command;
            public bool IsDefault;
        }

        private readonly List<CustomButton> customButtons = new List<CustomButton>();

        public MessageDialogWithDefaultTimerViewModel(string title, string message, ButtonPreset buttons, DialogIcon icon, int defaultTimeoutSeconds)
        {
            Title = title;
            Message = message;
            Buttons = buttons;
            Icon = icon;
            DefaultTimeoutSeconds = defaultTimeoutSeconds;
        }

        public string Title { get; }
        public string Message { get; }
        public ButtonPreset Buttons { get; }
        public DialogIcon Icon { get; }
        public int DefaultTimeoutSeconds { get; }
        public bool IsNotAgainChecked { get; set; }
        public Result Result { get; set; }

        public void AddCustomButton(string text, ICommand command, bool preventClose = false, bool isCancel = false,
            bool isDefault = false, string tooltip = null, string automationId = null)
        {
            customButtons.Add(new CustomButton
            {
                Text = text, Command = command, IsDefault = isDefault,
            });
        }

        public Result ShowDialog()
        {
            Result = Result.None;
            var buttonNames = PresetResults(Buttons).Select(r => r.ToString()).Concat(customButtons.Select(b => b.Text));
            Console.Out.WriteLine($"[dialog {Icon}] {Title}: {Message} [{string.Join(" | ", buttonNames)}] (timer {DefaultTimeoutSeconds} s)");

            var defaultButton = customButtons.FirstOrDefault(b => b.IsDefault);
            if (defaultButton != null)
            {
                Console.Out.WriteLine($"[dialog] timer elapsed, answering '{defaultButton.Text}'");
                if (defaultButton.Command != null && defaultButton.Command.CanExecute(null))
                    defaultButton.Command.Execute(null);
            }
            else
            {
                Result = PresetResults(Buttons)[0];
                Console.Out.WriteLine($"[dialog] timer elapsed, answering '{Result}'");
            }

            return Result;
        }

        public void Close() { }

        /// <summary>The answers a preset offers, default first.</summary>
        internal static Result[] PresetResults(ButtonPreset preset)
        {
            switch (preset)
            {
                case ButtonPreset.OkCancel: return new[] { Result.Ok, Result.Cancel };
                case ButtonPreset.YesNo: return new[] { Result.Yes, Result.No };
                case ButtonPreset.YesNoCancel: return new[] { Result.Yes, Result.No, Result.Cancel };
                default: return new[] { Result.Ok };
            }
        }
    }
}
