using System;
using System.Collections.Generic;
using WG.Common;

namespace Xmltv
{
	/// <summary>
	/// Process-wide singleton holding the program's identity. Every public getter throws until
	/// author, full name, version and at least one co-author have been set. The detail text is
	/// optional.
	/// </summary>
	internal class ProgramInfo
	{
		private static readonly ProgramInfo instance = new ProgramInfo();

		public static ProgramInfo Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// Gets a string reporting the name and version of the program.
		/// </summary>
		/// <value> The name and version. </value>
		public static string NameVersion
		{
			get
			{
				instance.CheckInitialized();
				return instance.fullName + " -- version " + instance.version;
			}
		}
		/// <summary>
		/// Gets a string reporting the namne and version of the program including the detail.
		/// </summary>
		/// <value> The name and verison with detail. </value>
		public static string NameVersionDetail
		{
			get
			{
				instance.CheckInitialized();
				// Detail is appended with no separator, so the caller must supply any leading
				// space or punctuation. When it was never set it adds nothing.
				return instance.fullName + " -- version " + instance.version + instance.detail;
			}
		}

		/// <summary>
		/// Gets a string reporting the version and author of the program.
		/// </summary>
		/// <value> The name, verison and author of the program. </value>
		public static string NameVersionAuthor
		{
			get
			{
				instance.CheckInitialized();
				// NameVersion and Author run the initialization check again. It has no side
				// effects, so repeating it only costs time.
				return NameVersion + " -- " + Author;
			}
		}


		/// <summary> 
		/// Get the the program version.
		/// </summary>
		/// <value> The program version. </value>
		public static ConsoleVersion Version
		{
			get
			{
				instance.CheckInitialized();
				return instance.version;
			}
		}


		/// <summary>
		/// Gets the author of the program.
		/// </summary>
		/// <value> The author of the program. </value>
		public static string Author
		{
			get
			{
				instance.CheckInitialized();
				return instance.author;
			}
		}

		/// <summary>
		/// Gets the co-authors of the program.
		/// </summary>
		public static List<string> CoAuthors
		{
			// Returns the live list, not a copy, so changes made by callers are seen by everyone.
			get { instance.CheckInitialized(); return instance.coAuthors; }
		}

		private ConsoleVersion version = new ConsoleVersion();

		private string author = "";

		private string fullName = "";

		private string detail = "";

		private bool authorSet;

		private bool fullNameSet;

		private bool versionSet;

		private bool coAuthorSet;

		private readonly List<string> coAuthors = new List<string>();

		private ProgramInfo()
		{
		}

		/// <summary>
		/// Reports every missing item at once, one per CRLF-separated line, so a single failed run
		/// shows all the setup calls still needed.
		/// </summary>
		private void CheckInitialized()
		{
			if (!authorSet || !fullNameSet || !versionSet || !coAuthorSet)
			{
				string exceptionMessage = "ProgramInfo not fully initialized, missing:";

				if (!authorSet)
					exceptionMessage += "\r\nAuthor";

				if (!fullNameSet)
					exceptionMessage += "\r\nFullName";

				if (!versionSet)
					exceptionMessage += "\r\nVersion";

				if (!coAuthorSet)
					exceptionMessage += "\r\nCoAuthor";

				throw new Exception(exceptionMessage);
			}
		}
		/// <summary>
		/// Sets the full name of the program.
		/// </summary>
		/// <param name="name">The full name of the program.</param>
		public static void SetFullName(string name)
		{
			instance.fullName = name;
			instance.fullNameSet = true;
		}
		/// <summary>
		/// Sets the version of the program.
		/// </summary>
		/// <param name="consoleVersion">The version of the program.</param>
		public static void SetVersion(ConsoleVersion consoleVersion)
		{
			instance.version = consoleVersion;
			instance.versionSet = true;
		}
		/// <summary>
		/// Sets the version details of the program.
		/// </summary>
		/// <param name="versionDetail">The version details of the program.</param>
		public static void SetDetail(string versionDetail)
		{
			// Not tracked by a flag, so leaving it unset never blocks the getters.
			instance.detail = versionDetail;
		}
		/// <summary>
		/// Sets the author of the program.
		/// </summary>
		/// <param name="name">The author of the program.</param>
		public static void SetAuthor(string name)
		{
			instance.author = name;
			instance.authorSet = true;
		}
		/// <summary>
		/// Add the author of a part of the app.
		/// </summary>
		/// <param name="name">The author of the item.</param>
		public static void AddCoAuthor(string name)
		{
			// Duplicates are kept. One call is enough to satisfy the check.
			instance.coAuthors.Add(name);
			instance.coAuthorSet = true;
		}
	}
}
