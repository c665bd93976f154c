using System;

namespace Talnelio.Common.EcmNotesExporter
{
	/// <summary>
	/// A custom exception class for NotesInitialization errors.
	/// </summary>
	public class NotesInitException : System.Exception {
		/// <summary>
		/// Class Default Constructor 
		/// </summary>
		/// <param name="message">message to display</param>
		public NotesInitException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// A custom exception class for Notes DLL wrapper errors
	/// </summary>
	public class NotesException : System.Exception {
		/// <summary>
		/// Class Default Constructor 
		/// </summary>
		/// <param name="message">message to display</param>
		public NotesException(string message) : base(message)
		{
		}
	}
}
