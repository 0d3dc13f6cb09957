/*
 * Holds one list entry's text, description, status flags, path and priority as plain values for
 * data binding.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SF3Patcher.Views
{
	public class ListBoxModel : BindableObject
	{
		public string Text { get; set; }
		public string Description { get; set; }
		public bool Enabled { get; set; }
		/// <summary>
		/// Stays null unless a ChoiceBox is assigned to this entry.
		/// </summary>
		public ChoiceBox ChoiceBoxControl { get; set; } = null;
		public string Path { get; set; }
		public bool Error { get; set; }
		public int Priority { get; set; }
	}
}
