// Stand-in for the host application's dialog services: dialogs print their message to Console.Out and answer their default button.
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Stubs.HostServices
{
    /// <summary>The text of a message box.</summary>
    public sealed class MessageContentViewModel : IMessageContentViewModel
    {
        public MessageContentViewModel(string message) => Message = message;
        public string Message { get; }
    }

    /// <summary>A message box; shown, it prints itself and answers the preset's default (first) button.</summary>
    public sealed class MessageDialogViewModel : IMessageDialogViewModel
    {
        public MessageDialogViewModel(string title, string message, ButtonPreset buttons, DialogIcon icon)
        {
            Title = title;
            Content = new MessageContentViewModel(message);
            Buttons = buttons;
            Icon = icon;
        }

        public string Title { get; }
        public IMessageContentViewModel Content { get; }
        public ButtonPreset Buttons { get; }
        public DialogIcon Icon { get; }
        public Result Result { get; set; }

        /// <summary>The answer Show gives; null means the preset's first button.</summary>
        public Result? Answer { get; set; }

        public void Show()
        {
            var results = MessageDialogWithDefaultTimerViewModel.PresetResults(Buttons);
            Console.Out.WriteLine($"[dialog {Icon}] {Title}: {Content.Message} [{string.Join(" | ", results)}]");
            Result = Answer ?? results[0];
            Console.Out.WriteLine($"[dialog] answering '{Result}'");
        }
    }

    public sealed class ProgressContentViewModel : IProgressContentViewModel
    {
        private string caption;
        private string message;

        public string Caption
        {
            get => caption;
            set { caption = value; Console.Out.WriteLine($"[progress] {value}"); }
        }

        public string Message
        {
            get => message;
            set { message = value; Console.Out.WriteLine($"[progress] {value}"); }
        }
    }

    /// <summary>A modeless progress window: printed when shown and when its text changes.</summary>
    public sealed class ProgressDialogViewModel : IProgressDialogViewModel<IProgressContentViewModel>
    {
        private readonly ProgressContentViewModel content = new ProgressContentViewModel();

        public ProgressDialogViewModel(string caption, string message)
        {
            content.Caption = caption;
            content.Message = message;
        }

        public IProgressContentViewModel Content => content;
        public bool IsCancelVisible { get; set; } = true;
        public bool IsOpen { get; private set; }

        public void ShowDialog()
        {
            IsOpen = true;
            Console.Out.WriteLine($"[progress dialog] {content.Caption}: {content.Message}");
        }

        public void Close()
        {
            if (IsOpen) Console.Out.WriteLine($"[progress dialog] closed: {content.Caption}");
            IsOpen = false;
        }
    }

    public sealed class DialogFactoryService : IDialogFactoryService
    {
        /// <summary>Answers for the next message boxes made, in order (the user's clicks); when empty, they answer their default button.</summary>
        public Queue<Result> Answers { get; } = new Queue<Result>();

        public IMessageDialogViewModel CreateSimpleMessageBoxDialog(string title, string message, ButtonPreset buttons, DialogIcon icon)
        {
            var dialog = new MessageDialogViewModel(title, message, buttons, icon);
            lock (Answers)
            {
                if (Answers.Count > 0) dialog.Answer = Answers.Dequeue();
            }
            return dialog;
        }

        public IProgressDialogViewModel<IProgressContentViewModel> CreateProgressDialog(string caption, string message)
        {
            return new ProgressDialogViewModel(caption, message);
        }
    }

    /// <summary>Shows dialogs by printing them; message boxes answer their default (first) button.</summary>
    public sealed class DialogService : IDialogService
    {
        private readonly List<string> shown = new List<string>();

        /// <summary>Titles and messages shown so far.</summary>
        public IReadOnlyList<string> Shown { get { lock (shown) return shown.ToList(); } }

        public Result ShowMessage(string title, string message, ButtonPreset buttons, DialogIcon icon)
        {
            var dialog = new MessageDialogViewModel(title, message, buttons, icon);
            ShowCustomDialog(dialog);
            return dialog.Result;
        }

        public void ShowUnexpectedError(string message, Exception exception, bool isCritical = false)
        {
            lock (shown) shown.Add(message);
            Console.Out.WriteLine($"[dialog Error] {(isCritical ? "critical " : string.Empty)}unexpected error: {message}" +
                                  (exception == null ? string.Empty : $" ({exception.GetType().Name}: {exception.Message})"));
        }

        public void ShowCustomDialog(IDialogViewModel dialog)
        {
            if (dialog == null) throw new ArgumentNullException(nameof(dialog));
            lock (shown) shown.Add(dialog is IMessageDialogViewModel m ? $"{dialog.Title}: {m.Content?.Message}" : dialog.Title);
            dialog.Show();
        }
    }
}
