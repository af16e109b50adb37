/*
 * Exposes compile-time bool and string constants that describe the source-control state and
 * version numbers, with warning 1591 (missing XML documentation on visible members) turned off
 * around them.
 */
#pragma warning disable 1591
internal class ThisAssembly {
	public class Git {
		public const bool IsDirty = false;
		public const string IsDirtyString = "false";
		public const string Branch = "release-4.0.0-sr3";
		public const string Commit = "0ab3ea7f";
		public const string Sha = "0ab3ea7f377962fa1538a7bbaf0a63b9db31d43c";
		public const string Commits = "146";
		public const string Tag = "release-4.0.0-sr3";
		public const string BaseTag = "release-4.0.0-sr3";

		public class BaseVersion {
			public const string Major = "4";
			public const string Minor = "0";
			public const string Patch = "0";
		}

		public class SemVer {
			public const string Major = "4";
			public const string Minor = "0";
			/// <summary>
			/// Patch carries the commit count, 146, the same as Commits, while BaseVersion.Patch
			/// stays 0.
			/// </summary>
			public const string Patch = "146";
			public const string Label = "";
			/// <summary>
			/// Empty, matching the empty Label.
			/// </summary>
			public const string DashLabel = "";
			public const string Source = "File";
		}
	}
}
#pragma warning restore 1591
