/*
 * Shows a connection popup that switches between a loading view (message, progress bar, cancel
 * button) and a password prompt. The caller shares a CancellationTokenSource through the
 * constructor, and the cancel button cancels it. The caller awaits GetPassword, whose Task is
 * completed by the OK button, the Enter key or the cancel button. After a failed attempt,
 * SetWrongPassword shows the error, and GetPassword(false) keeps it visible for the next try. Most
 * setters marshal to the main thread and act on the popup stored in App.connectionContent, so they
 * do nothing once that reference is cleared.
 */
using CommunityToolkit.Maui.Views;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Graphics;

namespace TellaTra;

public partial class ConnectionContent : Popup
{
	CancellationTokenSource cts;
	private IDispatcherTimer TimerForCloseWindow;

    // Коды ответов
    private const int AnswerOk = 1;
    private const int AnswerCancel = 0;

    // Источник завершения для асинхронного ввода пароля
    private TaskCompletionSource<(string Password, int Answer)> _passwordTcs;

    public ConnectionContent(string Message, CancellationTokenSource cts_in)
    {
        cts = cts_in;
        InitializeComponent();
        MessageLabel.Text = Message;
    }

    // Динамический расчет размеров окна
    private void OnMainCardSizeChanged(object sender, EventArgs e)
    {
        if (sender is Border border && border.Width > 0 && border.Height > 0)
        {
            // Adds a 48-unit margin around the card and caps the popup at 450 by 600. A 380 by 520
            // card gives 428 by 568; a 500-wide card is clamped to 450.
            double newWidth = Math.Min(border.Width + 48, 450);
            double newHeight = Math.Min(border.Height + 48, 600);

            SetWindowSize((int)newWidth, (int)newHeight);
        }
    }

    // ===================== МЕТОДЫ ИЗМЕНЕНИЯ КОНТЕНТА =====================

    public async void SetTypeWindow(string TypeWindow)
    {
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            // Any other string leaves visibility unchanged.
            switch (TypeWindow)
            {
                case "PasswordView":
                    LoadingView.IsVisible = false;
                    PasswordView.IsVisible = true;
                    break;

                case "LoadingView":
                    PasswordView.IsVisible = false;
                    LoadingView.IsVisible = true;
                    break;
            }
        });
    }

    // Новый метод для ввода пароля (возвращает Task и не использует sleep)
    public Task<(string, int)> GetPassword(bool IsResetError)
    {
        SetTypeWindow("PasswordView");

        // Сброс состояния
        PasswordEntry.Text = string.Empty;

        // Passing false keeps an error set by SetWrongPassword on screen for the retry.
        if (IsResetError)
        {
            ErrorLabel.IsVisible = false;
            ErrorLabel.Text = string.Empty;
            PasswordHintLabel.IsVisible = true;
        }

        // Each prompt gets a fresh source, so a click from an earlier prompt cannot complete this
        // one's Task.
        _passwordTcs = new TaskCompletionSource<(string, int)>();
        return _passwordTcs.Task;
    }

    // Обработчики закрытия окна ввода пароля

    private void OnPassword_ActionButtonClicked(object sender, EventArgs e)
    {
        string password = PasswordEntry.Text;

        // Blank or whitespace-only input keeps the Task pending and shows the error inline.
        if (string.IsNullOrWhiteSpace(password))
        {
            PasswordHintLabel.IsVisible = false;
            ErrorLabel.Text = "Пароль не может быть пустым";
            ErrorLabel.IsVisible = true;
            // Не закрываем окно
            return;
        }

        // TrySetResult ignores repeat clicks once a result has been set.
        _passwordTcs?.TrySetResult((password, AnswerOk));
    }

    public async void SetWrongPassword()
    {
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            PasswordHintLabel.IsVisible = false;
            ErrorLabel.Text = "❌ Неверный пароль";
            ErrorLabel.IsVisible = true;
        });
    }


    private void OnPassword_CancelButtonClicked(object sender, EventArgs e)
    {
        // Возвращаем отмену
        PasswordView.IsVisible = false;
        // A null password with AnswerCancel tells the awaiting caller the user backed out.
        _passwordTcs?.TrySetResult((null, AnswerCancel));
    }

    private void OnPasswordCompleted(object sender, EventArgs e)
    {
        // Pressing Enter in the entry is handled the same as the OK button.
        OnPassword_ActionButtonClicked(sender, e);
    }

    private async void OnCancelButtonClicked(object sender, EventArgs e)
    {
        // Stopping the auto-close timer keeps its tick from firing for a popup that is closed
        // here.
        if (TimerForCloseWindow != null)
        {
            TimerForCloseWindow.Stop();
        }
        // The token cancelled here is not handed to the close.
        cts.Cancel();
        await App.connectionContent.CloseAsync(); 
        App.connectionContent = null;
    }

    // Закрытие окна по таймеру
    public void CloseContent(int TimeInMs)
    {
        // The timer is created on the application dispatcher, so its Tick runs on the UI thread.
        TimerForCloseWindow = Microsoft.Maui.Controls.Application.Current.Dispatcher.CreateTimer();
        TimerForCloseWindow.Interval = TimeSpan.FromMilliseconds(TimeInMs);
        TimerForCloseWindow.Tick += TimerForCloseWindow_Tick;
        // Non-repeating: the popup closes once after TimeInMs milliseconds.
        TimerForCloseWindow.IsRepeating = false;
        TimerForCloseWindow.Start();
    }

    private void TimerForCloseWindow_Tick(object sender, EventArgs e)
    {
        // Unsubscribing and clearing the field leaves nothing for the cancel handler to stop.
        TimerForCloseWindow.Stop();
        TimerForCloseWindow.Tick -= TimerForCloseWindow_Tick;
        TimerForCloseWindow = null;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // The null check skips the close when the cancel handler already closed the popup and
            // cleared the reference.
            if (App.connectionContent != null)
            {
                App.connectionContent.CloseAsync();
                App.connectionContent = null;
            }
        });
    }

    // Общие методы
    public async void SetMessage(string Message)
    {
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (App.connectionContent != null)
            {
                App.connectionContent.MessageLabel.Text = Message;
            }
        });
        Thread.Sleep(1);
    }

    public void SetWindowSize(int width, int Height)
    {
        // Потокобезопасное изменение размера
        Dispatcher.Dispatch(() =>
        {
            this.Size = new Size(width, Height);
        });
    }

    public void SetProgress(double progress)
    {
        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
        {
            if (App.connectionContent != null)
            {
                // Callers pass a percentage; the bar expects 0 to 1, so 75 becomes 0.75.
                App.connectionContent.Progressbar.Progress = progress / 100;
            }
        });
    }

    public void SetButtonText(string Message)
    {
        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
        {
            if (App.connectionContent != null)
            {
                // This changes the text of the loading view's cancel button, not the password
                // view's buttons.
                App.connectionContent.Loading_CancelButton.Text = Message;
            }
        });
    }

    private void OnTogglePasswordVisibility(object sender, EventArgs e)
    {
    }
}
