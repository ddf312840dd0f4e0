/*
 * Compares the running assembly's file version with the session's minimum and recommended versions
 * once, at construction, and exposes the two results as flags.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace SpacesLib
{
	public class CheckForUpdates
	{
		public bool showForce;
		public bool showRecommended;

		public CheckForUpdates()
		{
			var versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

			showForce = IsCurrentAppVersionLessThanMinimum(versionInfo.FileVersion);
			showRecommended = IsCurrentAppVersionLessThanRecommended(versionInfo.FileVersion);
		}

		static bool IsCurrentAppVersionLessThanRecommended(string version)
		{
			return (IsVersionLessThan(version, Session.recommended));
		}

		static bool IsCurrentAppVersionLessThanMinimum(string version)
		{
			return (IsVersionLessThan(version, Session.minimum));
		}

		static bool IsVersionLessThan(string version, string other)
		{
			Version current, target;
			// Parsed versions compare numerically, so "1.10.0" is not below "1.9.0", though the
			// string fallback would rank it lower.
			if (Version.TryParse(version, out current) && Version.TryParse(other, out target))
				return current < target;

			return version.CompareTo(other) < 0;
		}
	}
}
