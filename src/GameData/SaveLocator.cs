using System.IO;

namespace Deadeye.GameData;

/// <summary>Locates the game's save folders and picks the most recently written one.</summary>
public static class SaveLocator
{
	/// <summary>Environment variable pointing at one specific save folder, overriding discovery.</summary>
	public const string OverrideVariable = "DEADEYE_SAVE_DIR";

	/// <summary>The default save root under the current user's Documents folder (the game's own location).</summary>
	public static string DefaultRoot =>
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Avalanche Studios", "COTW", "Saves");

	// A folder holding none of these files is not a save.
	static readonly string[] Markers =
		["reserveworlddata_adf", "playerinformation_adf"];

	/// <summary>Find the most recently written save folder, or the one pinned by configuration or <see cref="OverrideVariable"/>; <c>null</c> if none exists.</summary>
	/// <param name="configured">Optional explicit save folder.</param>
	public static SaveFolder? Find(string? configured = null)
	{
		// The environment variable is checked before the configured folder, and the first usable
		// candidate ends the search. Blank entries are skipped.
		foreach (string? candidate in new[] { Environment.GetEnvironmentVariable(OverrideVariable), configured })
		{
			if (string.IsNullOrWhiteSpace(candidate))
			{
				continue;
			}
			// A relative candidate resolves against the current directory.
			string path = Path.GetFullPath(candidate);
			SaveFolder? pinned = Describe(path);
			if (pinned is not null)
			{
				return pinned;
			}
			// a root given rather than a folder picks that root's newest save
			if (Directory.Exists(path))
			{
				// An existing folder that is not itself a save is treated as a root. If that root
				// holds no save, the result is null and discovery is not tried.
				return Newest(path);
			}
		}

		// With nothing pinned, every root's newest save competes, and the latest write time wins.
		return Roots()
			.Select(Newest)
			.Where(f => f is not null)
			.OrderByDescending(f => f!.LastWriteUtc)
			.FirstOrDefault();
	}

	/// <summary>Every existing save root under the user's Documents folders, each listed once.</summary>
	public static IEnumerable<string> Roots()
	{
		// The Documents candidates often name the same folder, so duplicates are compared by full
		// path, ignoring case.
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		string? userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		string[] documents =
		[
			Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
			Path.Combine(userProfile, "Documents"),
			Path.Combine(userProfile, "OneDrive", "Documents"),
		];

		foreach (string? doc in documents.Where(d => !string.IsNullOrWhiteSpace(d)))
		{
			string companyDir = Path.Combine(doc!, "Avalanche Studios");
			// besides the usual location, look one folder level further down
			var studios = new List<string> { Path.Combine(companyDir, "COTW", "Saves") };
			try
			{
				if (Directory.Exists(companyDir))
				{
					// Each direct subfolder of the company folder is also tried as a place holding
					// COTW\Saves.
					studios.AddRange(Directory.GetDirectories(companyDir).Select(s => Path.Combine(s, "COTW", "Saves")));
				}
			}
			catch (Exception error) when (error is IOException or UnauthorizedAccessException)
			{
				// non-fatal: skip an unreadable Documents folder
			}

			foreach (string studio in studios)
			{
				// Only existing folders are listed, each once. The path yielded is the combined
				// form, not the normalized one.
				if (Directory.Exists(studio) && seen.Add(Path.GetFullPath(studio)))
				{
					yield return studio;
				}
			}
		}
	}

	static SaveFolder? Newest(string root)
	{
		try
		{
			// Subfolders that are not saves drop out. An unreadable root yields null instead of an
			// exception.
			return Directory.GetDirectories(root)
				.Select(Describe)
				.Where(f => f is not null)
				.OrderByDescending(f => f!.LastWriteUtc)
				.FirstOrDefault();
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	static SaveFolder? Describe(string dir)
	{
		// One marker file is enough. The folder's time is the newest write among the markers
		// present.
		List<DateTime> written = Markers
			.Select(m => Path.Combine(dir, m))
			.Where(File.Exists)
			.Select(File.GetLastWriteTimeUtc)
			.ToList();

		return written.Count == 0
			? null
			: new SaveFolder(dir, Path.GetFileName(dir.TrimEnd('\\', '/')), written.Max());
	}
}
