// Stand-in for CommunityToolkit.Maui's builder extension: the popups of this stand-in need no
// services, so it only hands the builder on.
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui;

public static class AppHostBuilderExtensions
{
	public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
}
