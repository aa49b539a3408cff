/*
 * Keeps four feature sets (global, core, Unity, user) and answers whether a feature is on for a
 * group or for the assembly that defines a method. Feature.All in a set turns on every feature for
 * it, and global entries count for every group. Sets only grow, so calling PopulateFromOptions
 * after the constructor merges option values into the given ones.
 */
using System.Collections.Generic;
using Mono.Cecil;

namespace AlreTro
{
	public class Features
	{
		readonly HashSet<Feature> _enabledFeatures = new HashSet<Feature>();
		readonly HashSet<Feature> _enabledFeaturesForCore = new HashSet<Feature>();
		readonly HashSet<Feature> _enabledFeaturesForUnity = new HashSet<Feature>();
		readonly HashSet<Feature> _enabledFeaturesForUser = new HashSet<Feature>();

		public Features()
		{
		}

		public Features(
			IEnumerable<Feature> enabledFeatures,
			IEnumerable<Feature> enabledFeaturesForCore,
			IEnumerable<Feature> enabledFeaturesForUnity,
			IEnumerable<Feature> enabledFeaturesForUser)
		{
			PopulateGroup(_enabledFeatures, enabledFeatures);
			PopulateGroup(_enabledFeaturesForCore, enabledFeaturesForCore);
			PopulateGroup(_enabledFeaturesForUnity, enabledFeaturesForUnity);
			PopulateGroup(_enabledFeaturesForUser, enabledFeaturesForUser);
		}

		/// <summary>
		/// True if any of the four sets has an entry, whatever the entry is.
		/// </summary>
		public bool AnyEnabled
		{
			get
			{
				if (AnyEnabledInGroup(_enabledFeatures))
					return true;
				if (AnyEnabledInGroup(_enabledFeaturesForCore))
					return true;
				if (AnyEnabledInGroup(_enabledFeaturesForUnity))
					return true;
				if (AnyEnabledInGroup(_enabledFeaturesForUser))
					return true;
				return false;
			}
		}

		public void PopulateFromOptions()
		{
			PopulateGroup(_enabledFeatures, LinkerOptions.EnableFeature);
			PopulateGroup(_enabledFeaturesForCore, LinkerOptions.EnableFeatureForCore);
			PopulateGroup(_enabledFeaturesForUnity, LinkerOptions.EnableFeatureForUnity);
			PopulateGroup(_enabledFeaturesForUser, LinkerOptions.EnableFeatureForUser);
		}

		public bool IsEnabledForCore(Feature feature)
		{
			return IsEnabledForGroup(_enabledFeaturesForCore, feature);
		}

		public bool IsEnabledForUser(Feature feature)
		{
			return IsEnabledForGroup(_enabledFeaturesForUser, feature);
		}

		public bool IsEnabledForUnity(Feature feature)
		{
			return IsEnabledForGroup(_enabledFeaturesForUnity, feature);
		}

		public bool IsEnabledForAll(Feature feature)
		{
			if (_enabledFeatures.Contains(Feature.All))
				return true;
			return _enabledFeatures.Contains(feature);
		}

		/// <summary>
		/// True if the feature is on in the global set or in any one group.
		/// </summary>
		public bool IsEnabledForAny(Feature feature)
		{
			return IsEnabledForAll(feature) ||
				IsEnabledForCore(feature) ||
				IsEnabledForUnity(feature) ||
				IsEnabledForUser(feature);
		}

		/// <summary>
		/// Checks core first, then Unity, and user is the fallback, so an assembly that is both
		/// core and Unity uses the core set.
		/// </summary>
		public bool IsEnabledFor(Feature feature, MethodDefinition method)
		{
			if (method.IsDefinedInCore())
				return IsEnabledForCore(feature);

			if (method.IsDefinedInUnity())
				return IsEnabledForUnity(feature);

			return IsEnabledForUser(feature);
		}

		/// <summary>
		/// Only looks at whether sets are non-empty: one global entry of any feature gives true for
		/// every method.
		/// </summary>
		public bool AnyEnabledFor(MethodDefinition method)
		{
			if (_enabledFeatures.Count > 0)
				return true;

			if (method.IsDefinedInCore())
				return _enabledFeaturesForCore.Count > 0;

			if (method.IsDefinedInUnity())
				return _enabledFeaturesForUnity.Count > 0;

			return _enabledFeaturesForUser.Count > 0;
		}

		public bool AnyEnabledFor(AssemblyDefinition assembly)
		{
			if (_enabledFeatures.Count > 0)
				return true;

			if (assembly.IsCore())
				return _enabledFeaturesForCore.Count > 0;

			if (assembly.IsUnity())
				return _enabledFeaturesForUnity.Count > 0;

			return _enabledFeaturesForUser.Count > 0;
		}

		/// <summary>
		/// Order of checks: the group's All, then the global set (including its own All), then the
		/// feature itself. Example: with global {X} and an empty core set, IsEnabledForCore(X) is
		/// true.
		/// </summary>
		private bool IsEnabledForGroup(HashSet<Feature> group, Feature feature)
		{
			if (group.Contains(Feature.All))
				return true;
			if (IsEnabledForAll(feature))
				return true;
			return group.Contains(feature);
		}

		private static void PopulateGroup(HashSet<Feature> group, IEnumerable<Feature> values)
		{
			// A null sequence leaves the set as it is, and duplicates collapse into one entry in
			// the hash set.
			if (values == null)
				return;
			foreach (var f in values)
				group.Add(f);
		}

		private static bool AnyEnabledInGroup(HashSet<Feature> group)
		{
			return group != null && group.Count > 0;
		}
	}
}
