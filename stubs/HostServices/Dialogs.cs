// Stand-in for the host application's dialog services and dialog view-model interfaces.
using System;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs
{
    /// <summary>A dialog the host can show.</summary>
    public interface IDialogViewModel
    {
        string Title { get; }
        /// <summary>Shows the dialog and waits for its answer (the stand-in answers at once).</summary>
        void Show();
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog
{
    public enum ButtonPreset
    {
        Ok,
        OkCancel,
        YesNo,
        YesNoCancel,
    }

    public enum DialogIcon
    {
        None,
        Information,
        Question,
        Error,
    }

    /// <summary>The button a message dialog was closed with.</summary>
    public enum Result
    {
        None,
        Ok,
        Cancel,
        Yes,
        No,
        UserDefined1,
    }

    /// <summary>A message box.</summary>
    public interface IMessageDialogViewModel : IDialogViewModel
    {
        IMessageContentViewModel Content { get; }
        Result Result { get; set; }
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents
{
    public interface IMessageContentViewModel
    {
        string Message { get; }
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents
{
    public interface IProgressContentViewModel
    {
        string Caption { get; set; }
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog
{
    /// <summary>A modeless progress window.</summary>
    public interface IProgressDialogViewModel<out TContent> where TContent : IProgressContentViewModel
    {
        TContent Content { get; }
        bool IsCancelVisible { get; set; }
        void ShowDialog();
        void Close();
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService
{
    /// <summary>Creates the host's standard dialogs.</summary>
    public interface IDialogFactoryService
    {
        IMessageDialogViewModel CreateSimpleMessageBoxDialog(string title, string message, ButtonPreset buttons, DialogIcon icon);
        IProgressDialogViewModel<IProgressContentViewModel> CreateProgressDialog(string caption, string message);
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    /// <summary>Shows dialogs.</summary>
    public interface IDialogService
    {
        Result ShowMessage(string title, string message, ButtonPreset buttons, DialogIcon icon);
        void ShowUnexpectedError(string message, Exception exception, bool isCritical = false);
        void ShowCustomDialog(IDialogViewModel dialog);
    }
}
