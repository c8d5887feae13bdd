/*
 * Checks a remote service for a newer build, downloads its installer and offers to run it.
 * StartAutoUpdateChecking arms timers that call PerformUpdateCheck. Unless this process was
 * started with a check argument, that call relaunches the executable, and the child runs
 * PerformLaunchedUpdateCheck. The child retrieves UpdateData for the release site and, with betas
 * enabled, the beta site, and passes a newer build to ActOnUpdateData. ActOnUpdateData downloads
 * the installer, waits for an idle user, asks, and launches the verified installer elevated.
 * Timestamps in Settings throttle the checks, and the static Verbose and ManuallyRequested flags
 * control message boxes and the idle wait.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Forms.Application;
using Timer = System.Windows.Forms.Timer;
using Point = System.Drawing.Point;
using MessageBox = System.Windows.MessageBox;

using TaskbarDock;
using TaskbarDock.Constants;

using BinsWeb;

using RenvaVex.Common;

using TaskbarDockUI.Services.Services;
using TaskbarDockUI.Services.Activation;
using Keys = TaskbarDockUI.Services.Activation.Keys;

namespace TaskbarDockUI.Services
{
	public class UpdateChecking
	{
		/// <summary>
		/// When true, outcomes and errors appear in message boxes; it is set from Force and cleared
		/// by /silent in PerformLaunchedUpdateCheck.
		/// </summary>
		public static bool Verbose = false;
		/// <summary>
		/// When true, ActOnUpdateData prompts at once instead of waiting for the mouse to rest; it
		/// equals Force in the launched check.
		/// </summary>
		public static bool ManuallyRequested = false;

		/// <summary>
		/// WinForms timers tick through the calling thread's message loop. The first fires once
		/// after 5*60*1000 = 300000 ms and disables itself. The second fires every 3600000 ms (one
		/// hour) with no end. Each tick still goes through EligableForUpdateCheck, so a tick within
		/// an hour of the last attempt or a day of the last success does nothing.
		/// </summary>
		public static void StartAutoUpdateChecking()
		{
			Timer UpdateTimerInital = new Timer();
			UpdateTimerInital.Interval = 5 * 60 * 1000;
			UpdateTimerInital.Tick += delegate
			{
				UpdateTimerInital.Enabled = false;
				PerformUpdateCheck(false);
			};

			UpdateTimerInital.Start();

			Timer UpdateTimer = new Timer();
			UpdateTimer.Interval = 3600 * 1000;
			UpdateTimer.Tick += delegate
			{
				PerformUpdateCheck(false);
			};
				
			UpdateTimer.Start();

			return;
		}
		
		/// <summary>
		/// Blocks until the dialog closes; the dialog loads the history itself on a background
		/// thread.
		/// </summary>
		public static void ShowHistory()
        {
			HistoryDialog Dialog = new HistoryDialog();
			Dialog.ShowDialog();
		}
		
		/// <summary>
		/// Force re-enables automatic checks, resets both timestamps to DateTime.MinValue and
		/// clears the skipped build to 0. That way EligableForUpdateCheck passes and a previously
		/// skipped build is offered again. The check runs in this process only when it was started
		/// with /checkforupdates or /forcecheckforupdates; otherwise a child process is started to
		/// run it.
		/// </summary>
		public static void PerformUpdateCheck(bool Force)
		{
			if (Force == true)
			{
				Settings.AutoCheckForUpdates = true;

				Settings.LastSuccessfulUpdateCheck = DateTime.MinValue;
				Settings.LastUpdateCheck = DateTime.MinValue;
				Settings.LastSkippedUpdate = 0;
            }

			// if it's not an eligable moment for an update check, don't
			if (EligableForUpdateCheck() == false) return;

			// Launch ourselves again so that the UI doesn't freeze up while we're checking
			if (StartupFlags.ArgumentFirst.ToLower() != "/checkforupdates" && StartupFlags.ArgumentFirst.ToLower() != "/forcecheckforupdates")
			{
				UsageStatsService.SaveTodaysData();
				
				try
				{
					string Args = "";
					// Passing /silent on makes the child clear Verbose as well, so its message
					// boxes stay hidden.
					if (StartupFlags.ArgumentsCombined.ToLower().Contains("/silent")) Args = " /silent";

					// A failed launch is ignored, and no settings timestamp is changed here.
					if (Force) Process.Start(Application.ExecutablePath, "/forcecheckforupdates" + Args);
					else Process.Start(Application.ExecutablePath, "/checkforupdates" + Args);

				}
				catch { }
			}
			else PerformLaunchedUpdateCheck(Force);
		}

		/// <summary>
		/// Names WPF's MessageBox, so it stays out of PerformUpdateCheck: Mono rejects a whole method that
		/// names a WPF type, and the service's part of the check must run under it.
		/// </summary>
		private static void PerformLaunchedUpdateCheck(bool Force)
		{
			{// We are the launched process

				// A forced check reports every outcome and skips the idle wait before prompting.
				ManuallyRequested = Force;
				Verbose = Force;
				if (StartupFlags.ArgumentsCombined.ToLower().Contains("/silent")) Verbose = false;// Override 'Verbose' in silent mode for this launch

				// Only ever launch one install attempt at a time
				if (!Utils.EnsureOnly("TaskbarDock::CheckForUpdates")) return;

				// If this global atom exists, the check stops here (with a reboot notice when
				// Verbose) unless Settings.UpdateWithoutRebooting is true.
				if (Win32.GlobalFindAtom("TaskbarDock::UpdateInstalledThisSession") != 0)
				{
					if (Settings.UpdateWithoutRebooting == false)
					{
						if (Verbose) MessageBox.Show("Awaiting reboot from recent update installation.\n\nPlease reboot and try again.", "Bins Updater", MessageBoxButton.OK, MessageBoxImage.Asterisk);
						return;
					}
				}

				CleanUpdatesFolder();
				
				// Stamped before the request, so even a failed retrieval holds off the next
				// attempt for about an hour through EligableForUpdateCheck.
				Settings.LastUpdateCheck = DateTime.Now;
				
				// Get the latest update data
				UpdateData LatestBuild = RetrieveUpdateData(false);

				if (LatestBuild == null)
				{
					if (Verbose) MessageBox.Show("Could not retrieve update information at this time.", "Bins Updater", MessageBoxButton.OK, MessageBoxImage.Asterisk);
				}
				else
				{
					// Recomputed after the beta comparison. With a running build of 500, a release
					// of 499 and a beta of 510, LatestBuild becomes the beta and GreaterBuild
					// turns true. Unlike RetrieveUpdateData_Latest, the beta site is consulted
					// here only when release data arrived.
					bool GreaterBuild = LatestBuild.BuildNumber > BinsVersion.BUILD;

					if (Settings.UseBetas)
					{

						UpdateData LatestBuildBeta = RetrieveUpdateData(true);
						// Check the beta update site as well
						if (LatestBuildBeta != null && LatestBuildBeta.BuildNumber > LatestBuild.BuildNumber)
						{
							LatestBuild = LatestBuildBeta;
						}

						GreaterBuild = LatestBuild.BuildNumber > BinsVersion.BUILD;
                    }


					// Set only once data arrived, which starts the one-day gap in
					// EligableForUpdateCheck; ActOnUpdateData sets it back to MinValue when the
					// download fails.
					Settings.LastSuccessfulUpdateCheck = DateTime.Now;

					// Does this build *NOT* have a build number greater than the current one, or is it the same?
					if (GreaterBuild == false)
					{
						if (Verbose) MessageBox.Show("You are up to date!", "Bins Updater", MessageBoxButton.OK, MessageBoxImage.Asterisk);
					}
					else
					{
						if (LatestBuild.AutomaticDownloadUrl != "" )
						{
							if (Verbose) MessageBox.Show("An update is available and will be downloaded.\nYou will be notified when it is ready to install.", "Bins Updater", MessageBoxButton.OK, MessageBoxImage.Asterisk);
						}

						ActOnUpdateData(LatestBuild);
					}
				}
			}
		}

		/// <summary>
		/// Deletes files with the setup-file prefix that DownloadUpdateFile also uses, at most once
		/// per session. The atom is added before any deletion, so a later call skips even if this
		/// one failed. Errors on a single file or on the folder are ignored.
		/// </summary>
		public static void CleanUpdatesFolder()
		{
			// Only ever run this once a session
			if (Win32.GlobalFindAtom("TaskbarDock::CleanedAutoUpdateFolder") != 0) return;
			Win32.GlobalAddAtom("TaskbarDock::CleanedAutoUpdateFolder");
			
			// Clean up files in the "auto installs" folder
			try
			{
				if (!Directory.Exists(Directories.BinnyAutoInstalls)) return;

				foreach (FileInfo File in new DirectoryInfo(Directories.BinnyAutoInstalls).GetFiles())
				{
					if (File.Name.StartsWith("BinsSetup") == false) continue;
				
					try
					{
						File.Delete();
					}
					catch { }
				}
			}
			catch { }
		}
		
		/// <summary>
		/// DateTime.MinValue timestamps give huge gaps and always pass. The 0.99 thresholds accept
		/// gaps slightly under a day or an hour: a success 23 h 50 min ago is 0.993 days and
		/// passes, while an attempt 59 min ago is 0.983 hours and fails.
		/// </summary>
		public static bool EligableForUpdateCheck()
		{
			// Is this feature enabled
			if (Settings.AutoCheckForUpdates == false) return false;
			
			// Is it less than one day since the last successful update check?
			if (DateTime.Now.Subtract(Settings.LastSuccessfulUpdateCheck).TotalDays < 0.99) return false;

			// Is it less than one hour since the last update check attempt?
			if (DateTime.Now.Subtract(Settings.LastUpdateCheck).TotalHours < 0.99) return false;

			return true;
		}
		
		/// <summary>
		/// Returns without action for null data, for a build not newer than the running one, and
		/// for the skipped build. Otherwise it downloads when an automatic URL is given, waits
		/// unless manually requested, and asks the user. It then records a skip, opens the manual
		/// link, stops for a web-page-only update, or starts the verified installer.
		/// </summary>
		public static void ActOnUpdateData(UpdateData Data)
		{
			if (Data == null) return;
			if (BinsVersion.BUILD >= Data.BuildNumber) return;
			if (Data.BuildNumber == Settings.LastSkippedUpdate) return;
			
			// Try to download the update if it's available automatically
			string DownloadedFileLocation = "";
			if (Data.AutomaticDownloadUrl != "")
			{
				if (DownloadUpdateFile(Data, out DownloadedFileLocation) == false)
                {
					// Resetting the success time lifts the one-day gate, leaving only the one-hour
					// attempt gap before the next try.
					Settings.LastSuccessfulUpdateCheck = DateTime.MinValue;
					return;
				}
			}


			if (ManuallyRequested == false)
			{
				// Wait until the mouse hasn't moved for ten minutes,
				// checking every ten minutes for at most 12 hours
				Point CurrentMouse = System.Windows.Forms.Control.MousePosition;
				DateTime StartTime = DateTime.Now;
				try
				{
					// The first comparison comes only after a 600000 ms (ten-minute) sleep, so
					// even an idle user waits at least that long. With constant movement, the loop
					// ends after 12 hours (about 72 sleeps) and the prompt appears anyway. The
					// calling thread is blocked throughout.
					while (DateTime.Now.Subtract(StartTime).TotalHours < 12)
					{
						Thread.Sleep(600000);
						if (CurrentMouse == System.Windows.Forms.Control.MousePosition)
						{
							break;
                        }
						CurrentMouse = System.Windows.Forms.Control.MousePosition;
                    }
					
                }
				catch { }
            }

			bool? UpdateResult = null;

			// Plain message boxes replace UpdateWindow here. Yes installs, and No followed by No
			// skips this build. No followed by Yes leaves UpdateResult null, so nothing is stored.
			if (CrashShims.FontIncompat > 0)
            {
				if (MessageBox.Show("An update to Bins is downloaded and ready to install.\n\nWould you like to install this update now?", "Bins", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
				{
					UpdateResult = true;
				}
				else
				{
					if (MessageBox.Show("This update contains the latest fixes and features. Would you like to be notified again later?", "Bins", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
					{
						UpdateResult = false;
					}
					else UpdateResult = null;
				}
			}
			else
			{
				// Show the form
				var Window = new UpdateWindow(Data);
				Window.ShowDialog();
				UpdateResult = Window.UpdateQuestionResult;
			}
			
			// Null means ask later: nothing is recorded, so the next eligible check offers the
			// same build again.
			if (UpdateResult == null) return;

			// Update
			if (UpdateResult == false)
			{
				// ActOnUpdateData now returns early for this build until a forced check resets
				// LastSkippedUpdate to 0.
				Settings.LastSkippedUpdate = Data.BuildNumber;
			}
			else if (Data.AutomaticDownloadUrl == "" && Data.ManualDownloadLink != "")
			{
				try
				{
					// The link comes with the update data, so it is opened only as a web address.
					if (Data.ManualDownloadLink.ToLower().StartsWith("http://") || Data.ManualDownloadLink.ToLower().StartsWith("https://")) Process.Start(Data.ManualDownloadLink);
				}
				catch { }
			}
			else if (Data.AutomaticDownloadUrl == "" && Data.WebpageUrl != "" && Data.WebpageSize != new System.Windows.Size(0,0))
			{
				// The update is only presented as a web page, so we're done
			}
			else
			{
				// The installer runs with administrator rights, so it must carry a signature that verifies.
				if (File.Exists(DownloadedFileLocation) == false || WinTrust.VerifyEmbeddedSignature(DownloadedFileLocation) == false) return;

				bool SuccessfulInstall = false;
				// Up to two launch attempts. An exception, such as the user declining the
				// elevation prompt, shows the notice and retries once. SuccessfulInstall means
				// only that the process started.
				for (int i = 0; i < 2 && SuccessfulInstall == false; i++)
				{
					try
					{
						Process.Start(new System.Diagnostics.ProcessStartInfo()
						{
							UseShellExecute = true,
							FileName = DownloadedFileLocation,
							WorkingDirectory = new System.IO.FileInfo(DownloadedFileLocation).DirectoryName,
							Verb = "runas"
						});
						SuccessfulInstall = true;
					}
					catch
					{
						MessageBox.Show("Administrator privileges are required to apply this update.\n\nPlease click yes to the prompt for permissions to apply this update", "Bins Updater", MessageBoxButton.OK, MessageBoxImage.Asterisk);
					}

				}
			}
		}

		/// <summary>
		/// Returns the release data, or the beta data when betas are enabled and the beta is newer
		/// or release data is missing. It returns null if neither arrived, and each retrieval can
		/// take up to three requests with pauses.
		/// </summary>
		public static UpdateData RetrieveUpdateData_Latest()
		{
			UpdateData LatestBuild = RetrieveUpdateData(false);

			// Might this be a beta version
			if (Settings.UseBetas == true)
			{
				UpdateData LatestBuildBeta = RetrieveUpdateData(true);
				if (LatestBuildBeta != null && (LatestBuild == null || LatestBuildBeta.BuildNumber > LatestBuild.BuildNumber))
				{
					LatestBuild = LatestBuildBeta;
                }
            }

			return LatestBuild;
		}

		/// <summary>
		/// Makes up to three attempts, pausing 10 s before the second and third unless
		/// Utils.IsTestPC, and stops at the first attempt that yields non-null data. The first two
		/// attempts POST the encrypted serial number and install key; the third sends a plain GET.
		/// Errors are logged and shown only for the release site, so beta failures stay silent.
		/// Returns null when every attempt fails.
		/// </summary>
		public static UpdateData RetrieveUpdateData(bool BetaVersion)
		{
			string UpdateSite = "http://updates.example/bins/CheckForUpdates.aspx?ver=" + BinsVersion.BUILD;

			if (BetaVersion)
			{
				UpdateSite = "http://updates.example/bins/CheckForUpdatesBeta.aspx?ver=" + BinsVersion.BUILD;
            }


			UpdateData DownloadedUpdateData = null;

			for (int TryNumber = 0; TryNumber < 3; TryNumber++)
			{
				bool HasPostData = false;
				
				if (TryNumber != 0)
				{
					if (!Utils.IsTestPC) Thread.Sleep(10000);
				}

				try
				{
					HttpWebRequest Request = (HttpWebRequest)WebRequest.CreateDefault(new Uri(UpdateSite));
					Request.AllowAutoRedirect = true;
					Request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
					Request.Proxy = WebRequest.GetSystemWebProxy();
					// Each request may take 20 s, or 30 s on a test PC.
					Request.Timeout = 20000;
					if (Utils.IsTestPC) Request.Timeout = 30000;
					Request.Accept = "*/*";

					// Send the encrypted serial number and install key on all but the final attempt.
					if (TryNumber < 2)
					{
						string PostData = "";
						PostData = "verify=" + Utils.UrlEncode(Encryption.EncryptRSA(Settings.SerialNumber, Keys.Activation_PublicKey, Keys.Activation_AsymKeySize));
						PostData += "&mark=" + Utils.UrlEncode(Encryption.EncryptRSA(Settings.InstallKey, Keys.Activation_PublicKey, Keys.Activation_AsymKeySize));

						if (PostData.Length > 0)
						{
							HasPostData = true;
							Request.Method = "POST";
							Request.ContentType = "application/x-www-form-urlencoded";
							// The string length equals the byte count because the writer uses
							// ASCII, which writes one byte per character.
							Request.ContentLength = PostData.Length;
							using (var WriteStream = new StreamWriter(Request.GetRequestStream(), System.Text.Encoding.ASCII))
							{
								WriteStream.Write(PostData);
							}
						}

					}

					using (HttpWebResponse Response = (HttpWebResponse)Request.GetResponse())
					{
						if (Response.StatusCode == HttpStatusCode.OK)
						{
							using (Stream ResponseStream = Response.GetResponseStream())
							{
								// ContentLength is -1 when the size is unknown
								int DefaultSize = (int)Response.ContentLength;
								// The 5 MB (5242880 bytes) value is only the MemoryStream's
								// starting capacity; the stream still grows if the body is larger.
								if (DefaultSize < 0) DefaultSize = 5 * 1024 * 1024;// 5mb

								using (MemoryStream ReceivedDataStream = new MemoryStream(DefaultSize))
								{
									// Copy the output to the receieved data stream
									byte[] DownloadBuffer = new byte[32768];
									int ByteCount = 0;
									while ((ByteCount = ResponseStream.Read(DownloadBuffer, 0, DownloadBuffer.Length)) > 0)
										ReceivedDataStream.Write(DownloadBuffer, 0, ByteCount);

									// Parse result
									ReceivedDataStream.Seek(0, SeekOrigin.Begin);
									DownloadedUpdateData = (UpdateData)ObjectSerializer.Deserialize(typeof(UpdateData), ReceivedDataStream);
								}
							}
						}
					}
					
					// Free up temporary storage for the most recent POST data
					UsageStatsService.ClearPreviousPostData();
				}
				catch (Exception ex)
				{
					if (BetaVersion == false)
					{
						if (Verbose) MessageBox.Show("There was a problem during the update check: " + ex.Message, "Bins Updater", MessageBoxButton.OK, MessageBoxImage.Hand);
						Error.Log("Error during update check", ex);
					}
				}


				if (DownloadedUpdateData != null)
				{
					break;
				}
			}

			return DownloadedUpdateData;
		}

		/// <summary>
		/// Saves the installer in the auto-installs folder, named with the setup prefix, the build
		/// number and .exe. Returns true with OutLocalPath set, or false with it empty. A first GET
		/// only reads Content-Length, and an existing file of exactly that positive size is reused.
		/// Otherwise up to two downloads run, and one counts when its byte total equals the
		/// expected size or no size was learned. For example, 1000000 of 1048576 bytes deletes the
		/// file and retries.
		/// </summary>
		public static bool DownloadUpdateFile(UpdateData Data, out string OutLocalPath)
		{
			bool Result = false;
			OutLocalPath = "";

			try
			{
				if (Data.AutomaticDownloadUrl == "") return false;

				string RemotePath = Data.AutomaticDownloadUrl;
				string LocalPath = Path.Combine(Directories.BinnyAutoInstalls, "BinsSetup" + Data.BuildNumber + ".exe");


				// Create local directory(s) if it doesn't already exist
				try
				{
					if (!Directory.Exists(Directories.BinnyAutoInstalls)) Directory.CreateDirectory(Directories.BinnyAutoInstalls);
				}
				catch { return false; }

				long FileSize = 0;
				// Get the remote file's size
				for (int tryi = 0; tryi < 2 && FileSize <= 0; tryi++)
				{
					try
					{
						HttpWebRequest wr = (HttpWebRequest)WebRequest.CreateDefault(new Uri(RemotePath));
						wr.Method = "GET";
						wr.AllowAutoRedirect = true;
						wr.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
						wr.Proxy = WebRequest.GetSystemWebProxy();
						wr.Timeout = 10000;
						wr.Accept = "*/*";

						using (HttpWebResponse response = (HttpWebResponse)wr.GetResponse())
						{
							if (response.StatusCode == HttpStatusCode.OK)
							{
								FileSize = response.ContentLength;
							}
						}
                    }
					catch { }
				}
				
				bool UpdateFile = true;
				if (File.Exists(LocalPath))
				{
					FileInfo FileInfo = new FileInfo(LocalPath);

					if (FileInfo.Length == FileSize && FileSize > 0)
						UpdateFile = false;
				}

				// We already have the file
				if (UpdateFile == false)
				{
					Result = true;
					OutLocalPath = LocalPath;
				}
				else
				{
					// Download the update file
					for (int tryi = 0; tryi < 2 && Result == false; tryi++)
					{

						if (File.Exists(LocalPath)) File.Delete(LocalPath);

						try
						{
							HttpWebRequest wr = (HttpWebRequest)WebRequest.CreateDefault(new Uri(RemotePath));
							wr.Method = "GET";
							wr.AllowAutoRedirect = true;
							wr.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
							wr.Proxy = WebRequest.GetSystemWebProxy();
							wr.Timeout = 10000;
							wr.Accept = "*/*";

							using (HttpWebResponse response = (HttpWebResponse)wr.GetResponse())
							{
								if (response.StatusCode == HttpStatusCode.OK)
								{
									// A response without a positive Content-Length writes nothing,
									// so this try fails.
									if (response.ContentLength > 0)
									{
										using (Stream responseStream = response.GetResponseStream())
										{
											using (MemoryStream ReceivedDataStream = new MemoryStream((int)response.ContentLength))
											{
												using (FileStream outfile = File.OpenWrite(LocalPath))
												{
													// Copy the output to the local file
													int count = 0;
													int totalCount = 0;
													byte[] DownloadBuffer = new byte[32768];

													while ((count = responseStream.Read(DownloadBuffer, 0, DownloadBuffer.Length)) > 0)
													{
														outfile.Write(DownloadBuffer, 0, count);
														totalCount += count;
													}

													// Check the downloaded size
													if (totalCount == FileSize || FileSize <= 0)
													{
														Result = true;
														OutLocalPath = LocalPath;
													}
												}
											}
										}
									}
								}
							}
						}
						catch (Exception ex)
						{
							if (Verbose) MessageBox.Show("There was a problem during the download of the update: " + ex.Message, "Bins Updater", MessageBoxButton.OK, MessageBoxImage.Hand);
							// A failed try is logged with both paths, and the loop goes on to the
							// second attempt.
							Error.Log("Error during update download", LocalPath + "|" + RemotePath, ex);
                        }

						// If the file size isn't correct, delete it and start over
						if (!Result && File.Exists(LocalPath)) File.Delete(LocalPath);
					}
				}
			}
			catch (Exception ex)
			{
				if (Verbose) MessageBox.Show("There was a problem during the download of the update: " + ex.Message, "Bins Updater", MessageBoxButton.OK, MessageBoxImage.Hand);
				Error.Log("Error during update", ex);

				Result = false;
				OutLocalPath = "";
			}

			return Result;
		}
	}

	/// <summary>
	/// Filled by ObjectSerializer from the response body. Fields start at 0, an empty string or an
	/// empty System.Windows.Size, which the callers test against "" and a zero size.
	/// </summary>
	[Serializable]
	public class UpdateData
	{
		private int _BuildNumber = 0;
		private string _WebpageUrl = "";
		private Size _WebpageSize = new Size();
		private string _AutomaticDownloadUrl = "";
		private string _ManualDownloadLink = "";
		private string _History = "";

		public int BuildNumber
		{
			get { return _BuildNumber; }
			set { _BuildNumber = value; }
		}
		public string WebpageUrl
		{
			get { return _WebpageUrl; }
			set { _WebpageUrl = value; }
		}
		public Size WebpageSize
		{
			get { return _WebpageSize; }
			set { _WebpageSize = value; }
		}
		public string AutomaticDownloadUrl
		{
			get { return _AutomaticDownloadUrl; }
			set { _AutomaticDownloadUrl = value; }
		}
		public string ManualDownloadLink
		{
			get { return _ManualDownloadLink; }
			set { _ManualDownloadLink = value; }
		}
		public string History
		{
			get { return _History; }
			set { _History = value; }
		}
	}
}
