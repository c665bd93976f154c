using System.Collections.Generic;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;

namespace Talnelio.Common.EcmNotesExporter
{
	/// <summary>
	/// Helper class to get form, form - field list
	/// </summary>
	class LotusNotesHelper
	{
		/// <summary>
		/// Creates Dictionary of Form Name and a list of Rich Text Fields present in the Form.
		/// </summary>
		/// <param name="database"></param>
		/// <returns></returns>
		public static Dictionary<string, List<NotesField>> GetFormRichTextFields(NotesDatabase database)
		{
			Dictionary<string, List<NotesField>> res = new Dictionary<string, List<NotesField>>();

			IList<NotesForm> lstForms = database.Forms;
			for (int i = 0; i < lstForms.Count; i++)
			{
				List<string> lstTempFields = new List<string>(); 

				// lstTempFields is still empty here, so the starting capacity is always zero.
				List<NotesField> dT = new List<NotesField>(lstTempFields.Count);

				foreach (NotesField field in lstForms[i].Fields)
				{
					// Keeps only the first rich text field of each name per form.
					if ((!lstTempFields.Contains(field.Name)) && (field.Type == NotesFieldType.RichText))
					{
						lstTempFields.Add(field.Name);
						dT.Add(field);
					}
				}

				// Keyed by the form's first title. A later form with the same first title replaces
				// the earlier entry.
				res[lstForms[i].Titles[0]] = dT;
			}
			return res;
		}

		/// <summary>
		/// Returns true if there are 1 or more forms in the database	
		/// </summary>
		/// <param name="database"></param>
		/// <returns></returns>
		public static bool HasForms(NotesDatabase database)
		{
			if (database.Forms.Count > 0)
			{
				return true;
			}
			return false;
		}
	}
}
