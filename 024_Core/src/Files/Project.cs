/*
 * Lists the known projects and maps each one to its folder name, which has dots where the enum
 * names have underscores. An unmapped value falls back to its enum name.
 */
using System.Collections.Generic;

namespace Core.Files
{
	public enum Project
	{
		DORDEREN,
		Planet_Core,
		Planet_Render_Core,
		Planet_Render_Debug,
		Planet_Sandbox,
		Tests
	}
}

namespace Core.Files.Paths
{
	public static class ProjectToString
	{
		private static readonly Dictionary<Project, string> EnumToString = new()
		{
			{ Project.DORDEREN, "DORDEREN" },
			{ Project.Planet_Core, "Planet.Core" },
			{ Project.Planet_Render_Core, "Planet.Render.Core" },
			{ Project.Planet_Render_Debug, "Planet.Render.Debug" },
			{ Project.Planet_Sandbox, "Planet.Sandbox" },
			{ Project.Tests, "Tests" },
		};

		public static string ToCustomString(this Project value)
		{
			return EnumToString.TryGetValue(value, out var stringValue) ? stringValue : value.ToString();
		}
	}
}
