// Stand-in for CommunityToolkit.Maui's Popup (the package is not served here): only the members
// that the app uses. An open popup is listed in OpenPopups, where the start's renderer shows it
// above the page.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui.Views;

public class Popup : ContentView
{
	readonly TaskCompletionSource<object?> closed = new(TaskCreationOptions.RunContinuationsAsynchronously);

	/// <summary>The popups now open, the newest last.</summary>
	public static List<Popup> OpenPopups { get; } = new();

	public Size Size { get; set; }

	public Color? Color { get; set; }

	public bool CanBeDismissedByTappingOutsideOfPopup { get; set; } = true;

	internal Task<object?> Closed => closed.Task;

	public void Close(object? result = null)
	{
		lock (OpenPopups) OpenPopups.Remove(this);
		closed.TrySetResult(result);
	}

	public Task CloseAsync(object? result = null, CancellationToken token = default)
	{
		Close(result);
		return Task.CompletedTask;
	}
}

public static class PopupExtensions
{
	/// <summary>Opens the popup over the page; the task ends with the result it is closed with.</summary>
	public static Task<object?> ShowPopupAsync(this Page page, Popup popup, CancellationToken token = default)
	{
		popup.Parent = page;
		lock (Popup.OpenPopups) Popup.OpenPopups.Add(popup);
		return popup.Closed;
	}
}
