/*
 * Validates and queues an outgoing file send from a WPF form made of recipients, subject, message,
 * files and send options. Saved send options are restored from user settings at construction and
 * written back whenever an option changes. Before sending, the session is refreshed and
 * entitlements, policies and plan level are reapplied to the option controls, so locked values
 * override the user's choices. Loose files can be packed into one temporary zip at send time,
 * while chosen or dropped folders are zipped into the temp directory at once. Forwarding a share
 * adds its uploaded files and its space id to the resulting SendBatch.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using VelraTix;
using VelraTix.Transfer;
using SpacesLib;
using System.Linq;
using SpacesLib.Utilities;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

namespace Express
{
	/// <summary>
	/// Interaction logic for SendControl.xaml
	/// </summary>
	public partial class SendControl : UserControl
	{
		/// <summary>
		/// One logger shared by every instance of the control.
		/// </summary>
		static readonly ILog Logger = LogManager.GetLogger(typeof(SendControl));

		/// <summary>
		/// Stays false until LoadSendOptions ends, so SendOptions_Changed ignores events raised
		/// while controls are being set from settings; saving then would store a half-restored mix
		/// of old and new values.
		/// </summary>
		bool FinishedLoadingSendOptions;
		/// <summary>
		/// Set by Forward and cleared by ClearInputFields; when non-null, its SpaceId goes into the
		/// next SendBatch as the space to forward.
		/// </summary>
		SpacesLib.Space SpaceToForward;

		public SendControl()
		{
			InitializeComponent();
			// Runs after InitializeComponent because it reads and sets the XAML controls.
			LoadSendOptions();
		}

		public void LoadSendOptions()
		{
			// When saving is off, the controls keep their XAML defaults and the stored options are
			// reset instead.
			if(Properties.Settings.Default.SaveSendOptions)
			{
				chkSaveSendOptions.IsChecked = Properties.Settings.Default.SaveSendOptions;
				foreach(ComboBoxItem item in cmbExpiration.Items)
				{
					// Matches by Tag text, e.g. a stored 7 selects the item whose Tag is "7"; if
					// no Tag matches, the selection is left unchanged.
					if(item.Tag.ToString() == Properties.Settings.Default.SendOptionExpiration.ToString())
					{
						cmbExpiration.SelectedItem = item;
						break;
					}
				}
				chkAccessCode.IsChecked = Properties.Settings.Default.SendOptionAccessCode;
				chkVerifyRecipient.IsChecked = Properties.Settings.Default.SendOptionVerifyRecipient;
				chkDownloadReceipt.IsChecked = Properties.Settings.Default.SendOptionDownloadReceipt;
				chkZip.IsChecked = Properties.Settings.Default.SendOptionZip;
			}
			else
			{
				// nothing to load. set defaults
				Properties.Settings.Default.SendOptionExpiration = 0;
				// Chained assignment sets all four stored flags to false.
				Properties.Settings.Default.SendOptionAccessCode = Properties.Settings.Default.SendOptionVerifyRecipient = Properties.Settings.Default.SendOptionDownloadReceipt = Properties.Settings.Default.SendOptionZip = false;
				Properties.Settings.Default.Save();
			}

			FinishedLoadingSendOptions = true;
		}

		/// <summary>
		/// Expiry is locked to the policy value when one exists; access code and recipient
		/// verification are forced on by policy; zipping is off for a missing or low plan.
		/// btnSend_Click calls this after refreshing the session, so checkbox values may change
		/// just before they are read.
		/// </summary>
		public void ApplyPoliciesAndPlanAndEntitlementsToUI()
		{
			if (Session.CurrentSession.Entitlements.SendExpiration)
			{
				int sendExpirationPolicy = Policies.GetSendExpirationPolicy();
				// With no expiration policy the user may choose.
				if (sendExpirationPolicy == Policies.NoExpirationPolicy)
				{
					cmbExpiration.IsEnabled = true;
				}
				else // policy defined
				{
					cmbExpiration.IsEnabled = false;
					// cmiNever is the fallback when no item's Tag equals the policy value.
					cmbExpiration.SelectedItem = cmiNever;
					foreach (ComboBoxItem item in cmbExpiration.Items)
					{
						if (item.Tag.ToString() == sendExpirationPolicy.ToString())
						{
							cmbExpiration.SelectedItem = item;
							break;
						}
					}
				}
			}
			else
			{
				cmbExpiration.IsEnabled = false;
				// Without the expiration entitlement the expiry is fixed to the cmi7 item.
				cmbExpiration.SelectedItem = cmi7;
			}

			if (Session.CurrentSession.Entitlements.SendAccessCodes)
			{
				// Access Code is required in Policies, so set and disable checkbox
				if (Policies.HasPolicies && SpacesLib.Session.CurrentSession.Policies.SendPasswordProtected)
				{
					chkAccessCode.IsChecked = true;
					chkAccessCode.IsEnabled = false;
				}
				else
				{
					chkAccessCode.IsEnabled = true;
				}
			}
			else
			{
				chkAccessCode.IsChecked = false;
				chkAccessCode.IsEnabled = false;
			}

			// VerifyRecipient is required in Policies, so set and disable checkbox
			if (Policies.HasPolicies && SpacesLib.Session.CurrentSession.Policies.SendVerifyRecepient)
			{
				chkVerifyRecipient.IsChecked = true;
				chkVerifyRecipient.IsEnabled = false;
			}
			else
			{
				chkVerifyRecipient.IsEnabled = true;
			}

			// A missing plan counts like Lite: zip is unchecked and disabled.
			if (Session.Plan == null || Session.Plan.PlanLevel <= Plan.PlanLevels.Lite)
			{
				chkZip.IsChecked = false;
				chkZip.IsEnabled = false;
			}
			else
			{
				chkZip.IsEnabled = true;
			}
		}

		/// <summary>
		/// Clears all text boxes and the file list
		/// </summary>
		public void ClearInputFields()
		{
			txtEmail.Text = txtSubject.Text = txtMessage.Text = string.Empty;
			fileList.Clear();
			txtEmail.Focus();
			pswAccessCode.Text = pswConfirmAccessCode.Text = string.Empty;
			// Clearing this turns the next send back into a plain send.
			SpaceToForward = null;
		}

		/// <summary>
		/// Clears only the sendoptions checkboxes and expirydate selection
		/// </summary>
		public void ClearSendOptions()
		{
			chkAccessCode.IsChecked = chkVerifyRecipient.IsChecked = chkDownloadReceipt.IsChecked = false;
			// Only these options are reset; chkZip and the save box keep their state.
			cmbExpiration.SelectedIndex = 0;
		}

		/// <summary>
		/// Only the first pending state found is asked about, checked in order: an unsent forward,
		/// then files, then typed text. Answering No keeps the form and ignores the new share.
		/// </summary>
		public void Forward(SpacesLib.ShareResponse.Share share)
		{
			if (this.SpaceToForward != null)
			{
				if (MessageBox.Show("Would you like to discard the previous forward that has not been sent?",
				"Discard previous Forward?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
				{
					return;
				}
			}
			else if (this.fileList.Files.Count > 0)
			{
				if (MessageBox.Show("Would you like to discard the previous files that has not been sent?",
				"Discard previous Files?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
				{
					return;
				}
			}
			else if (!string.IsNullOrEmpty(txtEmail.Text) || !string.IsNullOrEmpty(txtSubject.Text) || !string.IsNullOrEmpty(txtMessage.Text))
			{
				if (MessageBox.Show("Would you like to discard the previous send that has not been sent?",
				"Discard previous send?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
				{
					return;
				}
			}

			ClearInputFields();

			SpaceToForward = share.space;
			foreach (SpaceFile sf in share.files)
			{
				// Wrapped as UploadedFile, these are skipped by the size checks and left out of
				// zipping.
				fileList.AddUploadedFile(new UploadedFile(sf));
			}
		}

		async private void btnSend_Click(object sender, RoutedEventArgs e)
		{
			// Refreshed first so the quotas, policies and plan read below are current.
			bool getSessionSucceeded = await Session.CurrentSession.RetrieveInfoAsync();
			if (!getSessionSucceeded)
			{
				MessageBox.Show("Please sign in.", "Failed to get Session", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			ApplyPoliciesAndPlanAndEntitlementsToUI();

			// split email addresses on comma, semicolon and spaces.
			List<string> sendEmailAddresses = new List<string>(this.txtEmail.Text.Split(new char[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries));

			if (sendEmailAddresses.Count == 0)
			{
				MessageBox.Show("Please ensure that there is at least one email address to send to.", "Cannot send without an email address", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			// A quota of 0 means no limit here; with a quota of 5, six addresses are rejected.
			if (Session.CurrentSession.Quotas.burstEmailQuota != 0 && sendEmailAddresses.Count > Session.CurrentSession.Quotas.burstEmailQuota)
			{
				MessageBox.Show("Sorry, you've exceeded your daily send recipient limit.\n" +
								"Your files have NOT been sent. Please try your send again later.",
								"Error Sending Files", 
								MessageBoxButton.OK, 
								MessageBoxImage.Error);
				return;
			}

			// Stops at the first invalid address and reports only that one.
			foreach (string email in sendEmailAddresses)
			{
				if (!EmailHelper.IsValid(email))
				{
					MessageBox.Show(string.Format("\"{0}\" is not a valid email address.", email), "Cannot send to an invalid email address", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
			}

			// a free user who has not verified may not exceed the recipients allowed before verification;
			// a missing plan is treated like the free plan, as for zipping
			if ((Session.Plan == null || Session.Plan.PlanLevel == Plan.PlanLevels.Lite) && !Session.CurrentSession.User.Verified && 
				Session.CurrentSession.Quotas.SharesBeforeVerify > 0 && sendEmailAddresses.Count > Session.CurrentSession.Quotas.SharesBeforeVerify)
			{
				// With SharesBeforeVerify 3, an unverified Lite user sending to 4 addresses is
				// stopped here.
				MessageBox.Show(string.Format("Sending files to more than {0} recipients requires verification.", Session.CurrentSession.Quotas.SharesBeforeVerify), "Please verify your email address before continuing", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			if (string.IsNullOrEmpty(txtSubject.Text))
			{
				MessageBox.Show("Melbelix requires a Subject.", "Subject required", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			if (txtSubject.Text.Length > 128)
			{
				MessageBox.Show("Subject must not be longer than 128 characters.", "Subject too long", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			if (txtMessage.Text.Length > 1000)
			{
				MessageBox.Show("Message must not be longer than 1000 characters.", "Message too long", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			if(this.fileList.Files.Count == 0)
			{
				MessageBox.Show("Please ensure that there is at least one file to send.", "Cannot send without a file", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			// Only local files are checked; a size of 0 or above SendUploadBytes rejects the whole
			// send.
			foreach (UploadFile file in this.fileList.Files)
			{
				if (!(file is UploadedFile))
				{
					if (file.Size == 0)
					{
						MessageBox.Show(string.Format("\"{0}\" is empty.", file.Name), "Cannot send empty file", MessageBoxButton.OK, MessageBoxImage.Error);
						return;
					}

					if(file.Size > SpacesLib.Session.CurrentSession.Quotas.SendUploadBytes)
					{
						MessageBox.Show(string.Format("\"{0}\" is {1}, but your account is limited to sending files smaller than {2}.", file.Name, file.SizeText, SpacesLib.Session.CurrentSession.Quotas.SendUploadBytes.ToStringThousandthByte()),
									"Exceeded File Size Quota",
									MessageBoxButton.OK,
									MessageBoxImage.Error);
						return;
					}
				}
			}

			// This policy check runs whether or not the access code box is checked.
			if (Policies.HasPolicies  && SpacesLib.Session.CurrentSession.Policies.SendPasswordProtected && string.IsNullOrEmpty(pswAccessCode.Text))
			{
				MessageBox.Show("Melbelix Group Policy requires an Access Code on files you send.", "Access Code required", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			if(chkAccessCode.IsChecked == true && string.IsNullOrEmpty(pswAccessCode.Text))
			{
				MessageBox.Show("Please provide an Access Code or uncheck the Access Code option.", "Access Code required", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			// The two boxes are compared whatever the checkbox state, so two empty boxes pass.
			if (pswAccessCode.Text != pswConfirmAccessCode.Text)
			{
				MessageBox.Show("Please ensure that \"Access Code\" and \"Confirm Access Code\" match in Send Options.", "Access Code not confirmed", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			
			// zip
			List<UploadFile> fileListToSend;
			// Declared outside the try so the catch can dispose it.
			FileStream zipFile = null;
			try
			{
				string zipFilename = null;
				// zipFilename stays null when zipping is off or every file is already uploaded;
				// the list is then sent unchanged.
				if (chkZip.IsChecked == true)
				{
					// find a non-UploadedFile to create our Zip filename from
					foreach (UploadFile file in fileList.Files)
					{
						if(!(file is UploadedFile))
						{
							zipFilename = file.Name; break;
						}
					}
				}

				if (zipFilename != null)
				{
					string tempDir = Path.GetTempPath();
					// For example "report.pdf" becomes "report.zip" in the temp folder;
					// File.Create overwrites an existing file of that name.
					string zipFilenameOnly = Path.GetFileNameWithoutExtension(zipFilename) + ".zip";
					string zipPath = Path.Combine(tempDir, zipFilenameOnly);

					Logger.DebugFormat("Zipping files to \"{0}\"", zipPath);
					zipFile = File.Create(zipPath);
					ZipOutputStream zipOutputStream = new ZipOutputStream(zipFile);

					fileListToSend = new List<UploadFile>();

					foreach (UploadFile file in fileList.Files)
					{
						// Already-uploaded files pass through unzipped and come before the zip in
						// the send list.
						if (file is UploadedFile)
						{
							fileListToSend.Add(file);
							continue;
						}

						Logger.DebugFormat("Adding \"{0}\" to zip", file.Name);

						// Entries use the bare file name, so the zip is flat.
						ZipEntry zipEntry = new ZipEntry(file.Name);
						FileInfo fileInfo = new FileInfo(file.Path);
						zipEntry.DateTime = fileInfo.LastWriteTime;
						zipEntry.Size = fileInfo.Length;
						zipOutputStream.PutNextEntry(zipEntry);

						byte[] buffer = new byte[4096];
						using (FileStream fileStream = File.OpenRead(file.Path))
						{
							StreamUtils.Copy(fileStream, zipOutputStream, buffer);
						}
						zipOutputStream.CloseEntry();
					}

					// Owning the stream makes Close also close the zipFile FileStream.
					zipOutputStream.IsStreamOwner = true;
					zipOutputStream.Close();
					// The zip is added last, as one new file to upload.
					fileListToSend.Add(new UploadFile(zipPath));
				}
				else
				{
					fileListToSend = fileList.Files;
				}
			}
			catch (Exception ex)
			{
				// Releases the temp zip file, which a failed zip leaves open.
				zipFile?.Dispose();
				Logger.Error("Exception while zipping files.", ex);

				MessageBox.Show("Zipping files failed.", "Failed to zip files", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			// figure out the expiry day (in UTC)
			int numDaysToExpiry = int.Parse(((ComboBoxItem)cmbExpiration.SelectedItem).Tag.ToString());
			DateTime expiryDate = DateTime.MinValue;
			if (numDaysToExpiry > 0)
			{
				expiryDate = DateTime.UtcNow.AddDays(numDaysToExpiry);
			}

			// form a SendBatch (Forward if there's a space to forward)
			SendBatch send = new SendBatch(
				spaceIdToForward: SpaceToForward != null ? SpaceToForward.SpaceId : null,
				subject: this.txtSubject.Text, 
				message: this.txtMessage.Text, 
				recipients: sendEmailAddresses, 
				files: fileListToSend, 
				expiresAt: expiryDate, 
				accessCode: this.pswAccessCode.Text,
				verifyRecipient: chkVerifyRecipient.IsChecked.Value, 
				downloadReceiptRequested: chkDownloadReceipt.IsChecked.Value);

			// Queued for upload; this method does not wait for the transfer.
			App.SendTransferManager.AddTransferObject(send);

			ClearInputFields();
			// Options survive to the next send only when the save box is checked.
			if(chkSaveSendOptions.IsChecked != true) ClearSendOptions();

			MainWindow.Instance.SelectTransferTab();
		}

		private void btnAddFiles_Click(object sender, RoutedEventArgs e)
		{
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.Title = "Choose files to send";
			dialog.Multiselect = true;
			// GetValueOrDefault treats a null dialog result as cancel.
			if (dialog.ShowDialog().GetValueOrDefault())
			{
				foreach (string file in dialog.FileNames)
				{
					AddFile(file);
				}
			}
		}
		void AddFile(string filePath)
		{
			Logger.DebugFormat("File \"{0}\" selected for upload.", filePath);
			this.fileList.AddFile(filePath);
		}

		private void btnAddFolder_Click(object sender, RoutedEventArgs e)
		{
			var dialog = new System.Windows.Forms.FolderBrowserDialog();
			if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				ZipAndAddFolder(dialog.SelectedPath);
			}
		}
		/// <summary>
		/// The zip is named after the folder and written to the temp directory, then added as an
		/// ordinary local file. On any error the message is shown and nothing is added.
		/// </summary>
		void ZipAndAddFolder(string folderPath)
		{
			Logger.DebugFormat("Folder \"{0}\" selected for upload.", folderPath);
			FileStream zipFile = null;
			try
			{
				DirectoryInfo directoryInfo = new System.IO.DirectoryInfo(folderPath);
				string zipPath = Path.Combine(Path.GetTempPath(), directoryInfo.Name + ".zip");
				zipFile = File.Create(zipPath);
				ZipOutputStream zipOutputStream = new ZipOutputStream(zipFile);

				// Length of the folder path plus its separator; for "C:\Data\Docs" this is 13, so
				// "C:\Data\Docs\a\b.txt" is stored as "a\b.txt". A root such as "C:\" already ends
				// with a backslash, so nothing is added.
				int folderOffset = directoryInfo.FullName.Length + (directoryInfo.FullName.EndsWith("\\") ? 0 : 1);

				CompressFolderRecursively(directoryInfo.FullName, zipOutputStream, folderOffset);

				zipOutputStream.IsStreamOwner = true;
				zipOutputStream.Close();

				this.fileList.AddFile(zipPath);
			}
			catch (Exception ex)
			{
				// Releases the temp zip file, which a failed zip leaves open.
				zipFile?.Dispose();
				MessageBox.Show(ex.Message, "Exception adding folder");
				Logger.Error("Exception adding folder.", ex);
			}
		}

		/// <summary>
		/// Depth first: a folder's files, then each subfolder with the same offset. Empty folders
		/// produce no entry.
		/// </summary>
		void CompressFolderRecursively(string path, ZipOutputStream zipStream, int truncateAncestorPathLength)
		{
			foreach (string filename in Directory.GetFiles(path))
			{
				FileInfo fileInfo = new FileInfo(filename);

				// CleanName turns the relative Windows path into a zip entry name with forward
				// slashes.
				ZipEntry entry = new ZipEntry(ZipEntry.CleanName(filename.Substring(truncateAncestorPathLength)));
				entry.DateTime = fileInfo.LastWriteTime;

				zipStream.PutNextEntry(entry);

				byte[] buffer = new byte[4096];
				using (FileStream fileStream = File.OpenRead(filename))
				{
					StreamUtils.Copy(fileStream, zipStream, buffer);
				}
				zipStream.CloseEntry();
			}

			foreach (string directory in Directory.GetDirectories(path))
			{
				CompressFolderRecursively(directory, zipStream, truncateAncestorPathLength);
			}
		}

		private void SendControl_Drop(object sender, DragEventArgs e)
		{
			// Dropped files are added directly and folders are zipped first; other items are
			// ignored.
			if (e.Data.GetDataPresent(DataFormats.FileDrop, true))
			{
				foreach (string item in (string[])e.Data.GetData(DataFormats.FileDrop, true))
				{
					if (File.Exists(item))
					{
						AddFile(item);
					}
					else if (Directory.Exists(item))
					{
						ZipAndAddFolder(item);
					}
				}
			}
		}

		private void txtEmail_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (Session.IsUserLoggedIn)
			{
				// Empty pieces are kept, so the last piece is whatever follows the final
				// delimiter, possibly an empty string.
				string[] emails = txtEmail.Text.Split(delimiters);
				string last_email = emails[emails.Length - 1];
				List<SpacesLib.Contact> matchingContacts = SpacesLib.Session.CurrentSession.FindMatchingContacts(last_email);
				if (matchingContacts.Count == 0)
				{
					lstSuggestions.Visibility = Visibility.Hidden;
					return;
				}
				lstSuggestions.Visibility = Visibility.Visible;
				lstSuggestions.Items.Clear();
				foreach (SpacesLib.Contact contact in matchingContacts)
				{
					lstSuggestions.Items.Add(contact.Email);
				}
			}
		}

		private void lstSuggestions_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (e.AddedItems.Count == 1)
			{
				string[] emails = txtEmail.Text.Split(delimiters);
				// The selected address replaces the partly typed last piece.
				emails[emails.Length - 1] = e.AddedItems[0].ToString();
				txtEmail.Text = string.Join("; ", emails.Where(c => !string.IsNullOrWhiteSpace(c))) + "; ";
				lstSuggestions.Visibility = Visibility.Hidden;
			}
		}
		
		private void txtEmail_LostFocus(object sender, RoutedEventArgs e)
		{
			lstSuggestions.Visibility = Visibility.Hidden;
		}

		/// <summary>
		/// Same characters btnSend_Click splits recipients on.
		/// </summary>
		private static char[] delimiters = new[] { ' ', ';', ',' };

		/// <summary>
		/// Any option change rewrites every stored option and saves at once.
		/// </summary>
		private void SendOptions_Changed(object sender, RoutedEventArgs e)
		{
			if (FinishedLoadingSendOptions)
			{
				Properties.Settings.Default.SaveSendOptions = chkSaveSendOptions.IsChecked == true;

				int numDaysToExpiry = int.Parse(((ComboBoxItem)cmbExpiration.SelectedItem).Tag.ToString());
				Properties.Settings.Default.SendOptionExpiration = numDaysToExpiry;

				Properties.Settings.Default.SendOptionAccessCode = chkAccessCode.IsChecked == true;
				Properties.Settings.Default.SendOptionVerifyRecipient = chkVerifyRecipient.IsChecked == true;
				Properties.Settings.Default.SendOptionDownloadReceipt = chkDownloadReceipt.IsChecked == true;
				Properties.Settings.Default.SendOptionZip = chkZip.IsChecked == true;

				Properties.Settings.Default.Save();
			}
		}
	}
}
