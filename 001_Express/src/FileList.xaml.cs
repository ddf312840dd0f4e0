using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using SpacesLib;
using Brushes = System.Windows.Media.Brushes;
using log4net;

namespace Express
{
	/// <summary>
	/// Interaction logic for FileList.xaml
	/// </summary>
	public partial class FileList : UserControl
	{
		#region Logger

		private static readonly ILog Logger = LogManager.GetLogger(typeof (FileList));

		#endregion

		/// <summary>
		/// Returns a new list on each read, so callers can change it without touching the displayed
		/// items. The UploadedFile items that AddUploadedFile adds are UploadFiles too.
		/// </summary>
		public List<UploadFile> Files =>
			new List<UploadFile>(lstFiles.Items.Cast<UploadFile>());

		/// <inheritdoc />
		public FileList()
		{
			InitializeComponent();
		}

		public void AddFile(string fullPath)
		{
			var file = new UploadFile(fullPath);

			// Contains relies on UploadFile equality; without an override, two instances for one
			// path never match and duplicates get through.
			if (lstFiles.Items.Contains(file)) {
				// File already in file list.  Don't add it.
				var err = "File \"" + fullPath + "\" is already in FileList.";
				Logger.WarnFormat(err);

				MessageBox.Show(err, "File already added", MessageBoxButton.OK, MessageBoxImage.Error);

				return;
			}

			// add the file to the file list
			lstFiles.Items.Add(file);

			Logger.DebugFormat("File \"{0}\" added to FileList.", file);
		}

		public void AddUploadedFile(VelraTix.UploadedFile uploadedFile)
		{
			lstFiles.Items.Add(uploadedFile);

			Logger.DebugFormat("File \"{0}\" added to FileList.", uploadedFile);
		}

		public void Clear()
		{
			lstFiles.Items.Clear();
		}

		#region EventHandlers

		private void btnAdd_Click(object sender, RoutedEventArgs e)
		{
			var dlg = new OpenFileDialog {
				Title = "Choose files to send",
				Multiselect = true
			};

			// open the File to Choose dialog
			// and let the user pick a file
			bool? result = dlg.ShowDialog();

			// ShowDialog returns null or false on cancel; only true adds files.
			if (result != null && result.Value) {
				// add all files to the queue
				foreach (var file in dlg.FileNames) {
					AddFile(file);
				}
			}
		}

		private void btnRemove_Click(object sender, RoutedEventArgs e)
		{
			RemoveSelected();
		}

		private void UserControl_KeyDown(object sender, KeyEventArgs e)
		{
			// remove file on DEL key, or BS key
			if (e.Key == Key.Delete || e.Key == Key.Back) {
				RemoveSelected();
			}
		}

		private void RemoveSelected()
		{
			// Removing an item drops it from SelectedItems, so index 0 always holds the next one;
			// enumerating SelectedItems while removing would throw. Ends when selection is empty.
			while (lstFiles.SelectedItems.Count > 0) {
				lstFiles.Items.Remove(lstFiles.SelectedItems[0]);
			}
		}
		

		#endregion

		private void lstFiles_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			var gv = (GridView) lstFiles.View;
			// Fills the rest of the width with the name column; with 400 wide, 400 - 100 - 30
			// gives 270. The 30 leaves room for the scrollbar and borders.
			gv.Columns[0].Width = lstFiles.ActualWidth - gv.Columns[1].Width - 30;
		}
	}
}
