/*
 * Turns a byte count into 1024-based text: 1536 gives 1.5 KB, and zero or a negative count gives a
 * dash.
 */
namespace SOLRETOR.SLC.Client.UI.Utils;

internal static class SizeFormatter
{
	public static string Format(long bytes) => bytes switch
	{
		<= 0                        => "-",
		< 1024                      => $"{bytes} B",
		< 1024 * 1024               => $"{bytes / 1024.0:F1} KB",
		< 1024 * 1024 * 1024        => $"{bytes / (1024.0 * 1024):F1} MB",
		_                           => $"{bytes / (1024.0 * 1024 * 1024):F2} GB"
	};
}
