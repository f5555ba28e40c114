/*
 * Watches a source folder for new EDL files and turns each one into a program asset in a
 * destination bin. The constructor reads registry settings and records the newest EDL already in
 * the folder so it is not imported. It then acquires a logger, media manager and transfer queue,
 * and starts a background polling thread. Each poll lists the folder, starts one thread per newly
 * created EDL, and purges older EDLs past the deletion interval. An import thread waits until the
 * EDL can be opened and moves it and its .mpg files into a per-EDL folder. Then, under a lock on
 * this instance, it queues each .mpg into a "_Temp" bin, builds program XML from the clips'
 * tracks, creates the asset, moves clip media into the program's .cmf folder and removes temporary
 * clips and files.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Xml;
using System.IO;
using System.Threading;
using GrassValley.Mseries.AppServerLog;
using GrassValley.Mseries.AppServer;
using GrassValley.Mseries.MediaMgr;
using GrassValley.Mseries.Editor;
using GrassValley.Mseries.TransferQueue;
using GrassValley.Mseries.Security;
using GrassValley.Utility.ServerUtil;
using Microsoft.Win32;
using Interop.LicenseServer;


namespace GarleVik
{
	public class GarleVik
	{
		private string m_sourceBin;				//input from registry - where to keep edl and mpg files from build system.
		private string m_destBin;				//input from registry - where to keep all imported files.
		private int m_fileDelIntvl;				//in number of seconds	
		private int m_newFileIntvl;				//in number of milli-seconds
		private IAppServerLog m_logger;
		private IXfrQueue m_iXfrQueue;
		private IMediaMgr m_iMediaMgr;
		/// <summary>
		/// Newest EDL creation time seen so far; FindNewFiles treats files created after it as new.
		/// </summary>
		private DateTime m_lastCreateTime;
		/// <summary>
		/// Full path of the EDL that set m_lastCreateTime, so an equal timestamp on this same file
		/// is not imported again.
		/// </summary>
		private string m_lastCreateFile;
		/// <summary>
		/// Other EDL paths sharing the newest creation time, which also count as already seen;
		/// rebuilt on every scan.
		/// </summary>
		private System.Collections.ArrayList m_doneFiles;
		/// <summary>
		/// Read by the monitor loop on each poll and by import threads while they wait for a file
		/// to become readable.
		/// </summary>
		private bool m_stopImportMonitorFlag;
		/// <summary>
		/// Token taken from the credentials chosen in the constructor.
		/// </summary>
		private int m_hUserToken;		
		
		/// <summary>
		/// Each setup step either completes or throws, so a constructed instance always has its
		/// configuration, bins and monitor thread in place. Until SetAppServerLog runs, m_logger is
		/// null and LogMessage writes to the Windows event log instead.
		/// </summary>
		public GarleVik(IAppServer iappServer, IXfrQueue iXfrQueue)
		{		
			m_logger = null;
			m_iXfrQueue = null;
			m_iMediaMgr = null;

			// The license is checked before any registry or storage access, so an unlicensed host
			// fails immediately.
			if (! IsLicensed())
			{
				throw new Exception("MelletorBin Service is not licensed");
			}

			string KEY_REGISTRY = @"HKEY_LOCAL_MACHINE\Software\Grass Valley Group\MelletorBin";

			m_sourceBin = (string)Registry.GetValue(KEY_REGISTRY, "SrcBin", "SrcBin");
			if (m_sourceBin == String.Empty) 
			{
				throw new Exception("MelletorBin Service is not configured correctly. Missing 'SrcBin'");
			}
			m_destBin = (string)Registry.GetValue(KEY_REGISTRY, "DstBin", String.Empty);
			if (m_destBin == String.Empty) 
			{
				throw new Exception("MelletorBin Service is not configured correctly. Missing 'DstBin'");
			}
			// DelInterval is read as a count of days; a missing or zero value rejects the
			// configuration.
			m_fileDelIntvl = Convert.ToInt32(Registry.GetValue(KEY_REGISTRY, "DelInterval", 0));
			if (m_fileDelIntvl == 0)
			{
				throw new Exception("MelletorBin Service is not configured correctly. Missing 'DelInterval'");
			}
			// Days to seconds, e.g. 7 becomes 604800; FindNewFiles adds this to an EDL's creation
			// time to decide when to purge it.
			m_fileDelIntvl *= 86400;
			
			// Missing or zero poll interval is rejected, since the monitor sleeps this long
			// between scans.
			int pollInterval = Convert.ToInt32(Registry.GetValue(KEY_REGISTRY, "PollInterval", 0));
			if (pollInterval == 0)
			{
				throw new Exception("MelletorBin Service is not configured correctly. Missing 'PollInterval'");
			}
					
			//convert from number of seconds to number of milli-seconds
			m_newFileIntvl = pollInterval * 1000;
				
			try
			{
				// Only the source folder is a disk directory created here; the destination is a
				// media-manager bin prepared in SetMediaManager.
				if (! System.IO.Directory.Exists(m_sourceBin))
				{
					System.IO.Directory.CreateDirectory(m_sourceBin);
				}

			}
			catch (Exception ex1)
			{
				string errMsg = string.Format("Prepare MelletorBin Directories Failed. Ex: {0}", ex1.Message);
				LogMessageAndThrowException(errMsg);
			}

			m_stopImportMonitorFlag = false;
			m_doneFiles = new System.Collections.ArrayList();
			m_lastCreateTime = DateTime.MinValue; m_lastCreateFile = String.Empty;
			try
			{
				// Seeds the timestamp watermark so EDLs already present at startup are not
				// imported.
				GetLastCreatedFileInfo();
			}
			catch (Exception ex1)
			{
				LogMessageAndThrowException(string.Format("GetLastCreateFileInfo throws exception. MelletorBin service failed to start. Exception: {0}", ex1.Message));
			}


			try
			{
				UserCredentials userCred = null;
				String fsPath, fsCredStore;
				ServerUtil.GetFileSystemPath(out fsPath, out fsCredStore);
				// When both a file-system path and a credential store are configured, delegate
				// user details from the registry are required and their absence fails startup.
				if (fsPath.Length > 0 && fsCredStore.Length > 0)
				{
					String domain, delegateUser, delegatePwd;
					ServerUtil.GetDelegateUserInfo(out domain, out delegateUser, out delegatePwd);
					if (delegateUser.Length == 0 || delegatePwd.Length == 0)
					{
						throw new Exception("CIFS attached storage, not delegate user information found in the registry.");
					}
					userCred = new UserCredentials(delegateUser, delegatePwd, domain, false);
				}
				else
				{					
					// Otherwise a fixed local-machine account (domain ".") is used.
					userCred = new UserCredentials("movie", "<password>", ".", false);
				}
				m_hUserToken = userCred.GetUserToken();
			}
			catch (Exception ex1)
			{
				string errMsg = string.Format("Setting UserCredentials failed. Ex: {0}", ex1.Message);
					LogMessageAndThrowException(errMsg);
			}


			SetAppServerLog(iappServer);
			SetMediaManager(iappServer);	//make sure it is called after SetAppServerLog() so that logging is enabled
			SetTransferQueue(iXfrQueue);


			try
			{
				// A background thread does not keep the process alive; StopImportMonitor ends its
				// loop.
				Thread monitorThread = new Thread(new ThreadStart(ImportMonitor));
				monitorThread.IsBackground = true;
				monitorThread.Start();
			}
			catch (Exception ex1)
			{
				string errMsg = string.Format("Creating and starting new thread for ImportMonitor failed. Ex: {0}", ex1.Message);
				LogMessageAndThrowException(errMsg);
			}
		}



		/// <summary>
		/// Only sets the flag: the monitor exits after its current sleep and scan, and no thread is
		/// joined.
		/// </summary>
		public void StopImportMonitor()
		{
			m_stopImportMonitorFlag = true;
		}

		/// <summary>
		/// Runs on the background thread for the life of the service, calling FindNewFiles once per
		/// poll interval.
		/// </summary>
		private void ImportMonitor()
		{
			try
			{	
				int errCnt = 0;
				while (! m_stopImportMonitorFlag)
				{
					// The first scan happens one full poll interval after startup.
					Thread.Sleep(m_newFileIntvl);
					if (m_iXfrQueue == null)
					{
						// errCnt only counts polls that found no transfer queue and is never
						// reset; the tenth such poll logs an error and stops the monitor.
						if (++errCnt == 10)
						{
							LogMessage(EntryPtMsgType.ERROR_MSG, "XfrQueue is not initialized. MelletorBin Service failed.");
							StopImportMonitor();
						}
						continue;
					}
					// A failed scan is logged at trace level and the next poll simply retries.
					try
					{
						FindNewFiles();
					}
					catch(Exception ex1)
					{
						string errMsg = string.Format("FindNewFiles throws exception. Ex: {0}", ex1.Message);
						LogMessage(EntryPtMsgType.TRACE_MSG, errMsg);
						continue;
					}
				}	//end of while (! m_stopImportMonitorFlag)
			}
			catch (Exception ex1)
			{
				LogMessage(EntryPtMsgType.ERROR_MSG, string.Format("FileImportWatcher has stopped unexpectedly. No more files will be imported. Ex: {0}", ex1.Message));
			}
		}


		/// <summary>
		/// Newness is judged by creation time against the watermark from the previous scan. A file
		/// created after it, or at the same instant but neither the recorded file nor in the tie
		/// list, gets its own import thread. For example, against a 10:00 watermark an EDL created
		/// at 10:05 is imported. Non-EDL files are ignored entirely, so they are never imported or
		/// purged here.
		/// </summary>
		public void FindNewFiles()
		{
			// Snapshots of the previous watermark, file name and tie list let this pass compare
			// against old state while the fields are rewritten.
			int localDoneFilesCnt = m_doneFiles.Count;
			string [] localDoneFiles = new string[0];
			DateTime lastFileCreateTime = m_lastCreateTime;
			string lastFileCreateName = m_lastCreateFile;
		
			if (localDoneFilesCnt > 0)
			{
				localDoneFiles = new string[localDoneFilesCnt];
				m_doneFiles.CopyTo(localDoneFiles);
				m_doneFiles.Clear();
			}

			DateTime listTime = DateTime.Now;	//a file created after the listing is newer than this
			string [] files = Directory.GetFiles(m_sourceBin);
			bool foundNewFile = false;
			for (int i=0; i< files.Length; i++)
			{
				FileInfo fi = new FileInfo(files[i]);
	
				//could be a transient file, the encoder tool always copies and renames. 
				if (fi.Extension != ".edl")
				{
					continue;
				}

				// Created after the previous watermark, so the file is new.
				if (fi.CreationTime > lastFileCreateTime)
				{
					// Raises the watermark to the newest creation time found in this pass.
					if (fi.CreationTime > m_lastCreateTime)
					{
						m_lastCreateTime = fi.CreationTime;
						m_lastCreateFile = files[i];
					}
					else if (fi.CreationTime == m_lastCreateTime)
					{
						// Ties with the current newest time are remembered so the next pass skips
						// them.
						m_doneFiles.Add(files[i]);
					}

					foundNewFile = true;
					// Each import runs on its own background thread; the lock in DoImportFile
					// serializes the transfer and build stages.
					Thread th = new Thread(new ParameterizedThreadStart(ImportFile));
					th.IsBackground = true;
					th.Start(files[i]);
					LogMessage(EntryPtMsgType.INFO_MSG, "Found new file " + files[i]);
					continue;
				}
				
				// Same time as the previous watermark: the file was already seen only if it was
				// the recorded file or in the tie snapshot.
				if (fi.CreationTime == lastFileCreateTime)
				{
					bool exist = false;
					if (files[i] == lastFileCreateName)
					{
						exist = true;
					}
					else
					{
						for (int j=0; j<localDoneFiles.Length; j++)
						{
							if (localDoneFiles[j] == files[i])
							{
								exist = true;
								break;
							}
						}
					}
					if (! exist)
					{
						foundNewFile = true;
						Thread th = new Thread(new ParameterizedThreadStart(ImportFile));
						th.IsBackground = true;
						th.Start(files[i]);
						LogMessage(EntryPtMsgType.INFO_MSG, "Found new file " + files[i]);
					}
				}
				else if (fi.CreationTime.AddSeconds(m_fileDelIntvl) < DateTime.Now && ! fi.IsReadOnly)
				{
					try
					{
						File.Delete(files[i]);
						LogMessage(EntryPtMsgType.INFO_MSG, string.Format("Purged import file {0}", files[i]));
					}
					catch (Exception ex1)
					{
						LogMessage(EntryPtMsgType.ERROR_MSG, string.Format("Failed to purge import file {0}. Ex: {1}", files[i], ex1.Message));
					}
				}

				if (! foundNewFile) 
				{
					m_lastCreateTime = listTime;
				}
			}	//end of for
		}

		/// <summary>
		/// Opens the EDL for reading with read/write sharing to test whether the writer has
		/// released it; while the open fails it retries every 15 seconds.
		/// </summary>
		private void ImportFile(object fileNameObj)
		{
			string edlFileName = (string)fileNameObj;

			while (! m_stopImportMonitorFlag)	//also handle stop since the thread is being run in background and it won't stop when main ends
			{
				try
				{
					FileStream f = new FileStream(edlFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					f.Close();
					break;	//get out of while loop
				}
				catch(Exception)
				{
					//sleep for a while and then try again
					Thread.Sleep(15000);
				}
			}
			//we can process this file now
			DoImportFile(edlFileName);
		}

		/// <summary>
		/// Runs one EDL import end to end; every failure is caught at the bottom and logged, so
		/// nothing propagates to the import thread.
		/// </summary>
		private void DoImportFile(string edlFileName)
		{
			try
			{
				// The per-EDL working folder is the EDL path without its extension, e.g.
				// C:\src\X.edl gives C:\src\X.
				int periodIndex = edlFileName.LastIndexOf('.');
				string dirname = edlFileName.Substring(0, periodIndex);
				if (! System.IO.Directory.Exists(dirname))
				{
					System.IO.Directory.CreateDirectory(dirname);
				}
				LogMessage(EntryPtMsgType.INFO_MSG, string.Format("New folder {0} has been created.", dirname));

				FileInfo fi = new FileInfo(edlFileName);
				// An empty file is rejected and left where it is.
				if (fi.Length == 0)
				{
					LogMessage(EntryPtMsgType.ERROR_MSG, string.Format("{0} file size is 0. Will not import it", edlFileName));
					return;
				}

				StreamReader sr = new StreamReader(edlFileName);
				string fileContent = sr.ReadToEnd();
				sr.Close();

				//not a valid edl file if it does not begin with "# TYPE = EDL"
				if (fileContent.Substring(0, 12) != "# TYPE = EDL")
				{
					LogMessage(EntryPtMsgType.ERROR_MSG, string.Format("File {0} does not start with '# TYPE = EDL'. It is not a valid EDL file. Will not import it", edlFileName));
					return;
				}

				Hashtable elementFiles = new Hashtable();
				System.Collections.ArrayList elementClips = new System.Collections.ArrayList();
				// Keeps elementClips[i] aligned with EDL file index i, since the EDL numbers its
				// files from 1.
				elementClips.Add(""); // index 0 should always be a blank string
				GetMediaFilesInfo(ref edlFileName, dirname, fileContent, ref elementFiles);
				
				//now edlFileName is the final destination file name. For example, X.edl -> D:\MPEG_Watch\X.edl
				//we need this X to name the Program that to be built at the end
				int startIndex = edlFileName.LastIndexOf('\\') + 1;
				// E.g. C:\src\X\X.edl gives movieName X, which is checked against the destination
				// bin before any transfer starts.
				int len = edlFileName.LastIndexOf(".edl") - startIndex;
				string movieName = edlFileName.Substring(startIndex, len);
				string checkProgName = string.Format("edl/cmf//local/{0}/{1}", m_destBin, movieName);
				//if a Program of the same name already exists, abort
				if (m_iMediaMgr.AssetExists(checkProgName))
				{
					LogMessage(EntryPtMsgType.ERROR_MSG, string.Format("A program named {0} already exists. Will not import file {1}", movieName, edlFileName));
					return;
				}
	
				//NOTE: lock the code for the elementClips array which is a global variable, Sept 21, 2006.
				lock(this)
				{
					if (! ImportMediaFiles(movieName, dirname, elementFiles, ref elementClips))
					{
						CleanupImportedClips(movieName, elementClips);
						// Throws inside the lock; the outer catch logs it and the working folder
						// with its files stays in place.
						LogMessageAndThrowException("Error happened when importing individual media files. The imported media files are cleaned up.");
					}

					bool success = BuildMovieXml(edlFileName, fileContent, elementFiles, elementClips);
					CleanupImportedClips(movieName, elementClips);	//always clean up since we have built the final program(either successfully or not
					if (success)
					{
						try
						{
							// Deletes the working copies of the media files, then the EDL.
							// Directory.Delete is not recursive, so any leftover file makes it
							// fail into the warning below.
							CleanupMediaFiles(dirname, elementFiles);
							File.Delete(edlFileName);	//only after the program has built, we can remove the source edl file
							LogMessage(EntryPtMsgType.INFO_MSG, string.Format("{0} has been deleted successfully.", edlFileName));

							//last, remove the temporary folder
							Directory.Delete(dirname);
							LogMessage(EntryPtMsgType.INFO_MSG, string.Format("Temporary folder {0} has been deleted successfully.", dirname));
						}
						catch (Exception)
						{
							//deleting the edl file and folder are not critical, just log the message
							LogMessage(EntryPtMsgType.WARN_MSG, string.Format("Import is successful. But deleting the source media files or the edl files {0} failed", edlFileName));
						}
					}
					else
					{
						// The outer catch logs this; the EDL and media files remain in the working
						// folder.
						throw new Exception("BuildMovieXml failed");
					}
				}
			}
			catch (Exception ex)
			{
				LogMessage(EntryPtMsgType.ERROR_MSG, string.Format("DoImportFile() exception for file {0}. Ex: {1}", edlFileName, ex.Message));
			}
		}




		/// <summary>
		/// Builds the program XML from the EDL text and creates the asset through CreatePlayList.
		/// It returns false instead of throwing, after removing any files already moved into the
		/// new .cmf folder.
		/// </summary>
		private bool BuildMovieXml(string edlFileName, string edlFileContent, Hashtable elementFiles, System.Collections.ArrayList elementClips)
		{
			string newMovieDir = "";
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				System.Xml.XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
				nsmgr.AddNamespace("ns", "PdrDB__1.0");
				
				LoadXmlString(ref xmlDoc);
				
				XmlNode movieNode = xmlDoc.SelectSingleNode("//ns:XML/ns:Data/ns:Movie", nsmgr);
				// The destination is split at its first backslash, e.g. DS\Grp gives dataset DS
				// and group Grp; a destination with no backslash makes Substring throw and the
				// build returns false.
				string dataset = m_destBin.Substring(0, m_destBin.IndexOf('\\'));
				string group = m_destBin.Substring(m_destBin.IndexOf('\\')+1);
				
				int startIndex = edlFileName.LastIndexOf('\\');
				int endIndex = edlFileName.IndexOf(".", startIndex+1);
				string movieName = edlFileName.Substring(startIndex+1, endIndex-startIndex-1);
				
				AddMovieAttr(movieNode, movieName, dataset, group);
				
				// Each '#' starts an entry, so fewer than two pieces means the text contains no
				// '#'.
				string[] lines = edlFileContent.Split('#');
				if (lines.Length <= 1)
				{
					throw new Exception(string.Format("The file {0} is not a valid EDL file", edlFileName));
				}
				
				int elementFileIndex		= 0;
				int elementBeginMarker	= 0;
				int elementEndMarker		= 0;
				
				string trackIn, trackOut;
				trackIn = trackOut = string.Empty;
				string movieInTimecode = null, movieOutTimecode = null;
				int clipIndex = 0;
				
				Hashtable selectedFiles = new Hashtable();
				foreach (string line in lines)
				{
					int index = 0;
					// Entries are "\r\nfile" followed by space-separated file index, in timecode,
					// out timecode, begin marker and end marker ending in CRLF. E.g. "\r\nfile 2
					// 00:02:30:11 00:02:31:17 7440 7529\r\n" gives index 2, begin 7440, end 7529;
					// non-integer markers make Convert throw.
					if ((index = line.IndexOf("\r\nfile")) > 0)
					{
						//# \r\nfile	2	X:\USG3472_1\Scene01_C0000_V02 00:02:30:11 00:02:31:17 7440.0 7529.0\r\n
						//we need file number, mark in/out number
						elementFileIndex = Convert.ToInt32(line.Substring(index + 6, line.IndexOf(' ', index + 6) - index - 6));
						index = line.IndexOf(' ', index + 6);
					
						trackIn = line.Substring(index + 1, line.IndexOf(' ', index + 1) - index - 1);
						index = line.IndexOf(' ', index + 1);
					
						trackOut = line.Substring(index + 1, line.IndexOf(' ', index + 1) - index - 1);
						index = line.IndexOf(' ', index + 1);
					
						elementBeginMarker = Convert.ToInt32(line.Substring(index + 1, line.IndexOf(' ', index + 1) - index - 1));
						index = line.IndexOf(' ', index + 1);
					
						elementEndMarker = Convert.ToInt32(line.Substring(index + 1, line.IndexOf("\r\n", index + 1) - index - 1));

						if ((movieInTimecode == null) && (movieOutTimecode == null))
						{
							movieInTimecode = trackIn;
							movieOutTimecode = trackOut;
						}
						
						// Non-.mpg entries become black on the existing tracks. Media entries use
						// the clip imported for the same index, and clipIndex counts media entries
						// only, giving each clip's moved files a distinct suffix.
						if ( ! IsMediaFile((string)elementFiles[elementFileIndex.ToString()]) )
						{
							AddBlackToList(xmlDoc, movieNode, nsmgr, elementBeginMarker, elementEndMarker);
						}
						else
						{
							AddToList(xmlDoc, movieNode, (string)elementClips[elementFileIndex], elementBeginMarker, elementEndMarker, clipIndex, selectedFiles);
							clipIndex++;
						}
					}
				}

				// Tracks left without any media segment are dropped.
				RemoveEmptyAudioTracks(movieNode, nsmgr);
				
				// Same folder formula as AddSegment, so the files moved here match the paths
				// already written into the XML.
				newMovieDir = dataset + "\\media\\" + group + "\\" + movieName + ".cmf\\";
				CreatePlayList(xmlDoc, movieName, newMovieDir, selectedFiles);
				return true;
			}
			catch (Exception e)
			{
				LogMessage(EntryPtMsgType.ERROR_MSG, string.Format("BuildMovieXml for {0} failed. Ex: {1}", edlFileName, e.Message));
				// Only the top level of the folder is emptied before it is removed; any failure
				// here is ignored.
				if (newMovieDir.Length > 0 && Directory.Exists(newMovieDir))
				{
					LogMessage(EntryPtMsgType.INFO_MSG, string.Format("Deleting the content of {0}", newMovieDir));
					try
					{
						DirectoryInfo di = new DirectoryInfo(newMovieDir);
						FileInfo[] fi = di.GetFiles();
						foreach (FileInfo f in fi)
						{
							File.Delete(f.FullName);
						}
						Directory.Delete(newMovieDir);
					}
					catch
					{
						//this extra effort, fine to fail
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Removes every track, whatever its type, whose segments contain no MediaSegment, e.g.
		/// tracks holding only padding or black.
		/// </summary>
		private void RemoveEmptyAudioTracks(XmlNode movieNode, XmlNamespaceManager nsmgr)
		{
			XmlNodeList trackList;
			trackList = movieNode.SelectNodes("ns:Track", nsmgr);
			foreach (XmlNode trackNode in trackList)
			{
				XmlNodeList segList = trackNode.SelectNodes("ns:Segment/ns:MediaSegment", nsmgr);
				if (segList.Count == 0)
				{
					movieNode.RemoveChild(trackNode);
				}
			}
		}

		/// <summary>
		/// The asset is created from XML that already points at the new media paths, then timecode
		/// is striped and the files are actually moved. Thumbnail failure is only a warning; any
		/// other error is logged and rethrown to BuildMovieXml.
		/// </summary>
		private void CreatePlayList(XmlDocument xmlDoc, string movieName, string newMovieDir, Hashtable filesToMove)
		{
			try
			{
				string movieXml = xmlDoc.OuterXml;
				

				string newAssetUML = string.Format("edl/cmf//local/{0}/{1}", this.m_destBin, movieName);


				m_iMediaMgr.CreateAssetFromXml(newAssetUML, movieXml);

				// The combined property name returns an array whose first element is the
				// drop-frame flag.
				object [] attrs = (object []) m_iMediaMgr.GetProperty(newAssetUML, "dropFrame+videoFormatStr");
				bool dropFrame = (bool) attrs[0];


				ISimpleEditor movieEditor = m_iMediaMgr.CreateEditor(newAssetUML);
				
				// Drop-frame timecode uses a comma before the frame field, non-drop a period.
				if (dropFrame)
				{
					movieEditor.StripeTimecode("01:00:00,00");
				}
				else
				{
					movieEditor.StripeTimecode("01:00:00.00");
				}

				
				
				//move the selected files to new movie folder - it has been verified earlier that every element of the playlist exists
				MoveMediaFiles(newMovieDir, filesToMove);
				
				try
				{
					movieEditor.CreateThumbnail(0);
				}
				catch (Exception ex)
				{
					LogMessage(EntryPtMsgType.WARN_MSG, string.Format("Failed to create thumbnail. Ex: {0}", ex.Message));
				}
				
				movieEditor.Detach();
				((IDisposable)movieEditor).Dispose();
			}
			catch (Exception ex)
			{
				LogMessage(EntryPtMsgType.ERROR_MSG, string.Format("CreatePlayList() exception. Ex: {0}", ex.Message));
				throw ex;
			}
		}

		/// <summary>
		/// File.Move throws if a target already exists or a source is missing, and the exception
		/// reaches BuildMovieXml. The table is cleared only after every move succeeded.
		/// </summary>
		private void MoveMediaFiles(string newMovieDir, Hashtable filesToMove)
		{
			//create new movie directory
			if ( ! Directory.Exists(newMovieDir))
			{
				Directory.CreateDirectory(newMovieDir);
			}
				
			//move the selected media files to newMovieDir
			System.Collections.IDictionaryEnumerator files = filesToMove.GetEnumerator();
			while (files.MoveNext())
			{
				string oldFileName = files.Key.ToString();
				string newFile = files.Value.ToString();
				File.Move(oldFileName, newFile);
			}
			filesToMove.Clear();
		}

		/// <summary>
		/// The attributes must already exist on the node; the template from LoadXmlString provides
		/// all three.
		/// </summary>
		private void AddMovieAttr(XmlNode movieNode, string movieName, string dataset, string group)
		{
			try
			{
				movieNode.Attributes["MovieName"].Value = movieName;
				movieNode.Attributes["GroupName"].Value = group;
				movieNode.Attributes["DatasetName"].Value = dataset;
			}
			catch (Exception ex)
			{
				LogMessage(EntryPtMsgType.ERROR_MSG, string.Format("AddMovieAttr() exception. Ex: {0}", ex.Message));
				throw ex;
			}
		}


		/// <summary>
		/// Appends an empty segment of (out - in) * 2 to every track already in the movie, e.g.
		/// markers 100 and 150 give 100. If no track exists yet, nothing is added.
		/// </summary>
		private void AddBlackToList(XmlDocument xmlDoc, XmlNode xmlNode, XmlNamespaceManager nsMgr, int nMarkInFrame, int nMarkOutFrame) 
		{
			try
			{
				XmlNodeList trackNodeList = xmlNode.SelectNodes("ns:Track", nsMgr);
				for(int i = 0; i < trackNodeList.Count; i++)
				{
					string strTrackNumber	= trackNodeList[i].Attributes["TrackNumber"].Value;
					string strTrackType		= trackNodeList[i].Attributes["TrackType"].Value;

					AddEmptySegment(xmlDoc, xmlNode, nsMgr, strTrackType, (nMarkOutFrame - nMarkInFrame) * 2, strTrackNumber);
				}
			}
			catch(Exception e)
			{
				LogMessage(EntryPtMsgType.ERROR_MSG, string.Format("AddBlackToList() exception. Ex: {0}", e.Message));
				throw e;
			}
		}

		/// <summary>
		/// Loads the imported clip's XML from the "_Temp" bin and checks the doubled EDL markers
		/// against its MarkIn/MarkOut. E.g. begin 7440 becomes 14880, which must not be below
		/// MarkIn; end 7529 becomes 15058, which must not exceed MarkOut.
		/// </summary>
		private void AddToList(XmlDocument xmlDoc, XmlNode movieNode, string clipName, int nInFrame, int nOutFrame, int index, Hashtable filesToMove) 
		{
			try
			{
				string assetUML = string.Format("edl/cmf//local/{0}_Temp/{1}", this.m_destBin, clipName);
				ISimpleEditor se = m_iMediaMgr.CreateEditor(assetUML);
				string subMovieXml = string.Empty;
				se.GetXml(string.Empty, out subMovieXml);
				se.Detach();
				((IDisposable)se).Dispose();

				XmlDocument tmpXmlDoc = new XmlDocument();
				XmlNamespaceManager tmpNsMgr = new XmlNamespaceManager(tmpXmlDoc.NameTable);
				tmpNsMgr.AddNamespace("ns", "PdrDB__1.0");
				tmpXmlDoc.LoadXml(subMovieXml);
				XmlNode subMovieNode = tmpXmlDoc.SelectSingleNode("//ns:XML/ns:Data/ns:Movie", tmpNsMgr);
				int subMovieMarkInFrame = Convert.ToInt32(subMovieNode.Attributes["MarkIn"].Value);
				int subMovieMarkOutFrame = Convert.ToInt32(subMovieNode.Attributes["MarkOut"].Value);
				
				if (nInFrame*2 < subMovieMarkInFrame)
				{
					throw new Exception(string.Format("The mark in value {0} in EDL file is beyond the movie mark in {1}.", nInFrame*2, subMovieMarkInFrame));
				}
				if (subMovieMarkOutFrame < nOutFrame*2)
				{
					throw new Exception(string.Format("The mark out value {0} in EDL file is beyond the movie mark out {1}.", nOutFrame*2, subMovieMarkOutFrame));
				}

				AddNewSegment(xmlDoc, movieNode, subMovieNode, tmpNsMgr, nInFrame*2, nOutFrame*2, index, filesToMove);
			}
			catch (Exception e)
			{
				LogMessage(EntryPtMsgType.ERROR_MSG, string.Format("AddToList() exception. Ex: {0}", e.Message));
				throw e;
			}
		}

		private void LoadXmlString(ref XmlDocument xmlDoc) 
		{
			//the movie xml obtained by copying an existing media file has an additional length entry
			//in the track element, so instead of reading from a file we create a new movie string here
			//which doesn't have length in the track
			try
			{
				string emptyMovieXml = "<?xml version=\"1.0\" ?><XML xmlns=\"PdrDB__1.0\"><Header Version=\"1.0\"/><Data><Movie MovieName=\"\" GroupName=\"\" DatasetName=\"\" MarkIn=\"0\" MarkOut=\"0\"></Movie></Data></XML>";
				xmlDoc.LoadXml(emptyMovieXml);
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("Failed to load the starting movie XML file. Ex: {0}", ex.Message));
			}
		}

		/// <summary>
		/// Throws if the clip XML has no TrackCount element with a NumAudio attribute.
		/// </summary>
		private int GetNumOfAudioTrack(XmlNode subMovieNode, XmlNamespaceManager nsmgr) 
		{
			return Convert.ToInt32(subMovieNode.SelectSingleNode("ns:TrackCount", nsmgr).Attributes["NumAudio"].Value);
		}

		/// <summary>
		/// The attribute is created in no namespace; SetNamedItem replaces any existing attribute
		/// with the same name.
		/// </summary>
		private void CreateXMLAttribute(XmlDocument xmlDoc, XmlNode xmlNode, string attrName, string attrValue, string xmlNameSpaceUri) 
		{
			XmlNode tmpAttrNode = xmlDoc.CreateNode("attribute", attrName, "");
			tmpAttrNode.Value = attrValue;
			xmlNode.Attributes.SetNamedItem(tmpAttrNode);
		}

		/// <summary>
		/// Copies each clip track into the movie, then pads audio tracks above the clip's count up
		/// to 16 with empty segments of the same length. E.g. NumAudio 4 adds empty segments to
		/// tracks 5 through 16, so each of those tracks grows by the same length as the clip's
		/// tracks.
		/// </summary>
		private void AddNewSegment(XmlDocument xmlDoc, XmlNode movieNode, XmlNode subMovieNode, XmlNamespaceManager nsmgr, int nMarkIn, int nMarkOut, int index, Hashtable filesToMove) 
		{
			try
			{
				XmlNodeList trackNodeList;
				trackNodeList = subMovieNode.SelectNodes("ns:Track", nsmgr);
				foreach (XmlNode trackNode in trackNodeList)
				{
					AddSegment(xmlDoc, movieNode, trackNode, nsmgr, nMarkIn, nMarkOut, index, filesToMove);
				}
				int indexOfAudio = GetNumOfAudioTrack(subMovieNode, nsmgr);
				for(int i = indexOfAudio + 1; i <= 16; i++)
				{
					int movieLength = nMarkOut - nMarkIn;
					AddEmptySegment(xmlDoc, movieNode, nsmgr, "PdrAudioTrack", movieLength, i.ToString());
				}
			}
			catch (Exception ex)
			{
				LogMessage(EntryPtMsgType.ERROR_MSG, string.Format("AddNewSegment() exception. Ex: {0}", ex.Message));
				throw ex;
			}
		}
		
		/// <summary>
		/// Builds a detached Track holding one Segment without a MediaSegment. AddSegment then
		/// appends it to the matching movie track or adds it as a new track; the -1 index and null
		/// table are never used because there is no media segment to rename.
		/// </summary>
		private void AddEmptySegment(XmlDocument xmlDoc, XmlNode xmlNode, XmlNamespaceManager nsmgr, string trackType, int movieLength, string trackNumber) 
		{
			try
			{
				XmlNode trackNode = xmlDoc.CreateNode("element", "Track","PdrDB__1.0");
				CreateXMLAttribute(xmlDoc, trackNode, "TrackType", trackType, "PdrDB__1.0");
				CreateXMLAttribute(xmlDoc, trackNode, "TrackNumber", trackNumber, "PdrDB__1.0");
				CreateXMLAttribute(xmlDoc, trackNode, "TrackLength", movieLength.ToString(), "PdrDB__1.0");
				CreateXMLAttribute(xmlDoc, trackNode, "NumSegments", "1", "PdrDB__1.0");
				CreateXMLAttribute(xmlDoc, trackNode, "NumExtensions", "0", "PdrDB__1.0");

				XmlNode segNode = xmlDoc.CreateNode("element", "Segment","PdrDB__1.0");
				CreateXMLAttribute(xmlDoc, segNode, "SegmentIndex", "0", "PdrDB__1.0");
				CreateXMLAttribute(xmlDoc, segNode, "Duration", movieLength.ToString(), "PdrDB__1.0");
				CreateXMLAttribute(xmlDoc, segNode, "NaturalDuration", movieLength.ToString(), "PdrDB__1.0");
				CreateXMLAttribute(xmlDoc, segNode, "StartPosition", "0", "PdrDB__1.0");
				CreateXMLAttribute(xmlDoc, segNode, "NumExtensions", "0", "PdrDB__1.0");
				
				trackNode.AppendChild(segNode);
				AddSegment(xmlDoc, xmlNode, trackNode, nsmgr, 0, movieLength, -1, null);
			}
			catch (Exception ex)
			{
				LogMessage(EntryPtMsgType.ERROR_MSG, string.Format("AddEmptySegment() exception. Ex:{0}", ex.Message));
				throw ex;
			}
		}


		/// <summary>
		/// Merges one track's first segment into the movie. It finds the movie track with the same
		/// number and type and appends a copy there, or imports the whole track as a new one.
		/// Durations and media bounds are rewritten to the given range first.
		/// </summary>
		private void AddSegment(XmlDocument xmlDoc, XmlNode movieNode, XmlNode trackNode, XmlNamespaceManager nsmgr, int nMarkIn, int nMarkOut, int index, Hashtable filesToMove) 
		{
			string newMovieDir = "";
			try
			{
				bool match = false;
				long trackNumber = Convert.ToInt32(trackNode.Attributes["TrackNumber"].Value);
				string trackType = trackNode.Attributes["TrackType"].Value;
				string dataset = m_destBin.Substring(0, m_destBin.IndexOf('\\'));
				string group = m_destBin.Substring(m_destBin.IndexOf('\\')+1);
				XmlNode segNode = trackNode.SelectSingleNode("ns:Segment", nsmgr);
				if (segNode.Attributes["Duration"] != null)
				{
					segNode.Attributes["Duration"].Value = Convert.ToString(nMarkOut - nMarkIn);
				}

				if (segNode.Attributes["NaturalDuration"] != null)
				{
					segNode.Attributes["NaturalDuration"].Value = Convert.ToString(nMarkOut - nMarkIn);
				}

				XmlNode mediaSegNode = segNode.SelectSingleNode("ns:MediaSegment", nsmgr);

				if (mediaSegNode != null)
				{
					if (mediaSegNode.Attributes["MediaIn"] != null)
					{
						mediaSegNode.Attributes["MediaIn"].Value = nMarkIn.ToString();
					}
					if (mediaSegNode.Attributes["MediaOut"] != null)
					{
						mediaSegNode.Attributes["MediaOut"].Value = nMarkOut.ToString();
					}
					if (mediaSegNode.Attributes["MinMediaIn"] != null)
					{
						mediaSegNode.Attributes["MinMediaIn"].Value = nMarkIn.ToString();
					}
					if (mediaSegNode.Attributes["MaxMediaOut"] != null)
					{
						mediaSegNode.Attributes["MaxMediaOut"].Value = nMarkOut.ToString();
					}
				}
				XmlNodeList trackNodeList = movieNode.SelectNodes("ns:Track", nsmgr);

				foreach (XmlNode tmpTrackNode in trackNodeList)
				{
					long tmpTrackNumber = Convert.ToInt32(tmpTrackNode.Attributes["TrackNumber"].Value);
					string tmpTrackType = tmpTrackNode.Attributes["TrackType"].Value;

					if ((tmpTrackNumber == trackNumber) && (tmpTrackType == trackType))
					{
						long numSegments = Convert.ToInt32(tmpTrackNode.Attributes["NumSegments"].Value);
						long trackLength = Convert.ToInt32(tmpTrackNode.Attributes["TrackLength"].Value);
							
						// The segment starts where the matching track currently ends. E.g. track
						// length 1000 plus a 200-frame segment: StartPosition 1000, new
						// TrackLength 1200, NumSegments one higher. The segment must carry a
						// StartPosition attribute.
						segNode.Attributes["StartPosition"].Value = trackLength.ToString();
						match = true;
						XmlNode copySegNode = xmlDoc.ImportNode(segNode, true);
						XmlNode copyMediaSegNode = copySegNode.SelectSingleNode("ns:MediaSegment", nsmgr);
						if (copyMediaSegNode != null)
						{
							// Tracks built by AddEmptySegment have no parent; clip tracks loaded
							// from the clip document do.
							if (trackNode.ParentNode != null)
							{
								newMovieDir = dataset + "\\media\\" + group + "\\" + movieNode.Attributes["MovieName"].Value + ".cmf\\";
								RenameMediaFiles(copyMediaSegNode, newMovieDir, index, filesToMove);
							}
						}
						tmpTrackNode.AppendChild(copySegNode);

						trackLength += nMarkOut - nMarkIn;
						tmpTrackNode.Attributes["TrackLength"].Value = trackLength.ToString();
						tmpTrackNode.Attributes["NumSegments"].Value = Convert.ToString(numSegments + 1);
						break;
					}
				}
				// this is for adding black into the list.
				// it is the same action as add new track into the movie.
				if(!match)
				{
					// The new track holds just this one segment, so its index is reset and its
					// length equals the segment length.
					XmlNode copyNode = xmlDoc.ImportNode(trackNode, true);
					XmlNode copySegNode = copyNode.SelectSingleNode("ns:Segment", nsmgr);
					if (copySegNode.Attributes["SegmentIndex"] != null)
					{
						copySegNode.Attributes["SegmentIndex"].Value = "0";
					}
					if (copySegNode.Attributes["SegmentCode"] != null)
					{
						copySegNode.Attributes["SegmentCode"].Value = "1";
					}
					if (copyNode.Attributes["TrackLength"] != null)
					{
						copyNode.Attributes["TrackLength"].Value = Convert.ToString(nMarkOut - nMarkIn);
					}
					
					XmlNode copyMediaSegNode = copySegNode.SelectSingleNode("ns:MediaSegment", nsmgr);
					if (copyMediaSegNode != null)
					{
						newMovieDir = dataset + "\\media\\" + group + "\\" + movieNode.Attributes["MovieName"].Value + ".cmf\\";
						RenameMediaFiles(copyMediaSegNode, newMovieDir, index, filesToMove);
					}
					movieNode.AppendChild(copyNode);
				}
			}
			catch (Exception ex)
			{
				LogMessage(EntryPtMsgType.ERROR_MSG, string.Format("AddSegment() exception. Ex:{0}", ex.Message));
				throw ex;
			}
		}

		
		
		/// <summary>
		/// Points the segment at the new .cmf folder and records old-to-new paths for
		/// MoveMediaFiles. E.g. D:\x\v.mpg with index 3 becomes &lt;folder&gt;v_3.mpg. Names need a
		/// '.', and index files also an '_', or Substring throws.
		/// </summary>
		private void RenameMediaFiles(XmlNode mediaSegmentNode, string newFilePath, int index, Hashtable filesToMove) 
		{
			if (mediaSegmentNode.Attributes["FileName"] != null)
			{
				string oldFileName = mediaSegmentNode.Attributes["FileName"].Value;
				string[] filePathParts = oldFileName.Split("\\".ToCharArray());
				string fileName = filePathParts[filePathParts.Length-1];
				int index1 = fileName.LastIndexOf('.');

				string newFileName = fileName.Substring(0, index1) + "_" + index + fileName.Substring(index1, fileName.Length-index1);
				string strNewFilePath = newFilePath + newFileName;
				
				//NOTE: a media file could be shared among multiple clips. If so, we don't need to dup it.
				if (! filesToMove.ContainsKey(oldFileName))
				{
					mediaSegmentNode.Attributes["FileName"].Value = strNewFilePath;
					filesToMove.Add(oldFileName, strNewFilePath);
				}
				else 
				{
					// A shared file keeps the path chosen on its first occurrence.
					System.Collections.IDictionaryEnumerator files = filesToMove.GetEnumerator();
					while (files.MoveNext())
					{
						if (oldFileName.Equals(files.Key.ToString()))
						{
							mediaSegmentNode.Attributes["FileName"].Value = files.Value.ToString();
							break;
						}
					}
				}
			}

			// The index is inserted before the last underscore, e.g. clip_idx.dat with index 3
			// becomes clip_3_idx.dat.
			if (mediaSegmentNode.Attributes["IndexFileName"] != null)
			{
				string oldIndexFileName = mediaSegmentNode.Attributes["IndexFileName"].Value;
				string[] indexFilePathParts = oldIndexFileName.Split("\\".ToCharArray());
				string indexFileName = indexFilePathParts[indexFilePathParts.Length-1];
				int index1 = indexFileName.LastIndexOf('.');
				string strIndexFileName = indexFileName.Substring(0, index1);
				int index2 = strIndexFileName.LastIndexOf('_');
				string strNewIndexFile = strIndexFileName.Substring(0, index2) + "_" + index + strIndexFileName.Substring(index2, strIndexFileName.Length-index2) + indexFileName.Substring(index1, indexFileName.Length-index1);
				string strNewIndexFilePath = newFilePath + strNewIndexFile;

				//NOTE: as mentioned above, index files could also be shared among multiple clips.
				if (! filesToMove.ContainsKey(oldIndexFileName))
				{
					filesToMove.Add(oldIndexFileName, strNewIndexFilePath);
					mediaSegmentNode.Attributes["IndexFileName"].Value = strNewIndexFilePath;
				}
				else 
				{
					System.Collections.IDictionaryEnumerator files = filesToMove.GetEnumerator();
					while (files.MoveNext())
					{
						if (oldIndexFileName.Equals(files.Key.ToString()))
						{
							mediaSegmentNode.Attributes["IndexFileName"].Value = files.Value.ToString();
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Deletes each element file's copy in the working folder; File.Delete does nothing for a
		/// file that is absent. Each failure is logged and the loop continues.
		/// </summary>
		private void CleanupMediaFiles(string strFolder, Hashtable elementFiles)
		{
			if (elementFiles.Count == 0)
			{
				LogMessage(EntryPtMsgType.INFO_MSG, "No media files found");
				return;
			}

			System.Collections.IDictionaryEnumerator files = elementFiles.GetEnumerator();
			while (files.MoveNext())
			{
				try
				{
					string fileToDelete = strFolder + "\\" + (string) elementFiles[files.Key];
					File.Delete(fileToDelete);
					LogMessage(EntryPtMsgType.INFO_MSG, string.Format("Media file {0} has been deleted successfully.", fileToDelete));
				}
				catch (Exception ex)
				{
					LogMessage(EntryPtMsgType.ERROR_MSG, string.Format("Failed to delete media file {0} after import. Ex: {1}", elementFiles[files.Key], ex.Message));
				}
			}
		}


		/// <summary>
		/// Removes each clip this import created in the "_Temp" bin, skipping the blank slot 0 and
		/// any "BLACK" entry.
		/// </summary>
		private void CleanupImportedClips(string movieName, System.Collections.ArrayList elementClips)
		{
			try
			{
				for (int i = 0; i < elementClips.Count; i++)
				{
					//counter intuitively, it is not an error if we can't delete a clip. When the build is finalized 
					//by building a movie, the clips used to build a movie are treated as embedded in the movie file.
					//that's why we can't delete them anymore. A clip has a non-zero alias ref count in the DB. That's an IFS thing. Leave 
					//a clip alone and it will auto-expire after a few hours.
					try
					{
						string s = (string) elementClips[i];
						if ((s.Length > 0) && (! s.Equals("BLACK")))
						{
							string strPath = string.Format("edl/cmf//local/{0}_Temp/{1}", this.m_destBin, s);
							m_iMediaMgr.DeleteAsset(strPath);
							LogMessage(EntryPtMsgType.INFO_MSG, string.Format("Clip {0} has been deleted successfully", elementClips[i]));
						}
					}
					catch(Exception)
					{
					}
				}
			}
			catch (Exception ex)
			{
				LogMessage(EntryPtMsgType.ERROR_MSG, string.Format("CleanupImportedClips for {0} exception. Ex: {1}", movieName, ex.Message));
			}
		}

		/// <summary>
		/// Reads " file" entries, moves each .mpg from the source folder into the working folder
		/// and records index to name for every entry. It then moves the EDL there too and returns
		/// its new path through fileName. E.g. " file1 = a.mpg\r\n" maps "1" to "a.mpg". A repeated
		/// index makes Hashtable.Add throw, and every failure is logged and rethrown.
		/// </summary>
		private void GetMediaFilesInfo(ref string fileName, string strFolder, string fileContent, ref Hashtable fileList)
		{
			try
			{
				string[] lines = fileContent.Split('#');
				if (lines.Length <= 1)
				{
					throw new Exception(string.Format("The file {0} is not a valid EDL file", fileName));
				}
				foreach (string line in lines)
				{
					/* original file entry from BDS
						#  
						 file	1	X:\USG3472_1\Scene01_C0001_V02 	00:00:00:00 00:00:40:05 0.0 0.0
						 file	2	X:\USG3472_1\Scene01_C0000_V02 	00:02:30:11 00:02:31:17 7440.0 7529.0

						after dropping the 'file' tag, new entry should be
						# 	1	X:\USG3472_1\Scene01_C0000_V02.mpg 00:00:00:00 00:00:40:05 0.0 0.0
						# 	2	X:\USG3472_1\Scene01_C0001_V02.mpg 00:02:30:11 00:02:31:17 7440.0 7529.0
					*/
					if (line.StartsWith(" file"))
					{
						//first get the file index number which is used later
						int elementFileIndex = Convert.ToInt32(line.Substring(5, line.IndexOf(' ', 5) - 5));

						//extract the source disk file name. The source disk file name is also the target file name when copied to the destination bin (along with any .edl, .xml file).
						string fileToCopy = line.Substring(line.IndexOf('=') + 2, line.IndexOf("\r\n") - line.IndexOf('=') - 2);
						string oldFile = string.Format("{0}\\{1}", m_sourceBin, fileToCopy);
						string newFile = string.Format("{0}\\{1}", strFolder, fileToCopy);
						// Names that resolve outside either folder, e.g. "..\x.mpg", are rejected
						// before any move.
						if (! IsPathInFolder(m_sourceBin, oldFile) || ! IsPathInFolder(strFolder, newFile))
						{
							throw new Exception(string.Format("Media file name {0} does not lie inside the source folder.", fileToCopy));
						}
				
						//no need to keep old .mpg "local" files, so just move the file to the temporary folder
						if (oldFile.EndsWith(".mpg"))
						{
							try
							{
								File.Move(oldFile, newFile);
							}
							catch (Exception ex1)
							{
								throw new Exception(string.Format("Failed to rename file {0} to {1}. {2}", oldFile, newFile, ex1.Message));
							}
						}

						fileList.Add(elementFileIndex.ToString(), fileToCopy);
					}
				}

				//also move the file "fileName" (X.edl in above example) to the destination folder, return result to caller
				int fileIndex = fileName.LastIndexOf(Path.DirectorySeparatorChar);
				string newEdlFile = strFolder + "\\" + fileName.Substring(fileIndex+1, fileName.Length-fileIndex-1);
				try
				{
					File.Move(fileName, newEdlFile);
				}
				catch (Exception ex2)
				{
					throw new Exception(string.Format("Failed to rename file {0} to {1}. {2}", fileName, newEdlFile, ex2.Message));
				}
				fileName = newEdlFile;
			}
			catch (Exception ex)
			{
				LogMessageAndThrowException(string.Format("Parsing EDL file {0} failed. Ex: {1}", fileName, ex.Message));
			}
		}

		/// <summary>
		/// A separator is appended to the folder so C:\src does not match C:\src2\x. The comparison
		/// ignores case and runs on resolved paths, so C:\src\..\x.mpg does not count as inside
		/// C:\src.
		/// </summary>
		private static bool IsPathInFolder(string folder, string path)
		{
			string baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string full = Path.GetFullPath(path);
			return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Walks keys "1" to Count in order, so the EDL indices must run contiguously from 1. Each
		/// .mpg is transferred synchronously; other names are added unchanged to keep list
		/// positions equal to file indices. The first failure returns false, and clips added so far
		/// stay in clipList for cleanup.
		/// </summary>
		private bool ImportMediaFiles(string movieName, string strFolder, Hashtable fileList, ref System.Collections.ArrayList clipList)
		{
			bool bResult = false;
			try
			{
				for (int i = 1; i <= fileList.Count; i++)
				{
					if (IsMediaFile((string)fileList[i.ToString()]))
					{
						string clipName = string.Empty;
						bResult = QueueImportRequest(movieName, strFolder, (string)fileList[i.ToString()], ref clipName);
						if (! bResult) 
						{
							throw new Exception(string.Format("QueueImportRequest for clip {0} failed.", (string)fileList[i.ToString()]));
						}
						clipList.Add(clipName);
					}
					else
					{
						clipList.Add((string)fileList[i.ToString()]);
					}
				}
				bResult = true;
			}
			catch (Exception ex) 
			{
				LogMessage(EntryPtMsgType.ERROR_MSG, string.Format("ImportMediaFile() exception. Ex: {0}", ex.Message));
				bResult = false;
			}
			return bResult;
		}

		/// <summary>
		/// Queues one transfer from the working folder into the "_Temp" bin and blocks until it
		/// ends. E.g. Scene01.mpg in C:\src\X with destination DS\Grp targets
		/// localhost/explodedFile/DS/Grp_Temp/Scene01 and returns clip name Scene01.
		/// </summary>
		private bool QueueImportRequest(string movieName, string strFolder, string elementFileName, ref string clipName)
		{
			bool bResult = false;
			try
			{
				string strSource = string.Format("localhost/mpgFile/{0}\\{1}", strFolder, elementFileName);
				
				//when 'elementFileName.IndexOf('\\');' is -1, the following code still works
				int fileIndex = 0;
				if ((fileIndex = elementFileName.LastIndexOf('\\')) > 0) 
				{
					elementFileName = elementFileName.Substring(fileIndex+1);
				}
				//the targetpath's last entry is a bin, elementFileName is the clip name but it's in .mpg, remove such extension if any
				if ((fileIndex = elementFileName.IndexOf('.')) > 0) 
				{
					clipName = elementFileName.Substring(0, fileIndex);
				} 
				else 
				{
					clipName = elementFileName;
				}
				//the temporary bin on destination ends with "_Temp", for example, X379_Temp
				string strTargetPath = string.Format("localhost/explodedFile/{0}_Temp/{1}", this.m_destBin.Replace('\\', '/'), clipName);
				
				try
				{
					int nToken;
					m_iXfrQueue.AddXfrItem(strSource, strTargetPath, "Import File", out nToken);

					bResult = WaitForXfrDone(nToken, strSource, strTargetPath);
					if (bResult)
					{
						LogMessage(EntryPtMsgType.INFO_MSG, string.Format("File {0} has been sucessfully imported.", strSource));
					}
					else
					{
						LogMessage(EntryPtMsgType.ERROR_MSG, string.Format("Failed to import file {0}.", strSource));
					}
				}
				catch (Exception ex1)
				{
					throw new Exception(string.Format("Import from {0} to {1} failed. Ex: {2}", strSource, strTargetPath, ex1.Message));
				}
			}
			catch (Exception ex)
			{
				LogMessage(EntryPtMsgType.ERROR_MSG, string.Format("QueueImportRequest() exception. Ex: {0}", ex.Message));
			}
			return bResult;
		}

		/// <summary>
		/// Polls the item's state every 5 seconds, plus 5 more while pending and 2 more while
		/// transferring. It returns true on done and false on error or abort. It also returns false
		/// after 10 consecutive failed status reads; any successful read resets that count.
		/// </summary>
		private bool WaitForXfrDone(int token, string srcUml, string destUml)
		{
			bool bExit = false;
			object objState;
			int retryCount = 0;
			while (! bExit)
			{
				Thread.Sleep(5000);
				try
				{
					m_iXfrQueue.GetXfrItemProperty(token, "state", out objState);
				}
				catch (Exception)
				{
					retryCount ++;
					if (retryCount == 10)
					{
						LogMessage(EntryPtMsgType.ERROR_MSG, "WaitForXfrDone() failure. Can't get xfr status. Tried 10 times and giving up");
						return false;
					}
					LogMessage(EntryPtMsgType.WARN_MSG, "WaitForXfrDone(): can't get xfr status. will retry in 5 seconds");
					continue;
				}
				retryCount = 0;

				switch ((TransferState)objState) 
				{
					case TransferState.PENDING_STATE:
						Thread.Sleep(5000);
						break;
					case TransferState.TRANSFERRING_STATE:
						Thread.Sleep(2000);
						break;
					case TransferState.DONE_STATE:
						bExit = true;
						break;
					case TransferState.ERROR_STATE:
						object transferError = 0;
						try
						{
							m_iXfrQueue.GetXfrItemProperty(token, "errorcode", out transferError);
							LogMessage(EntryPtMsgType.ERROR_MSG, string.Format("QueueImportRequest(): xfr failed with error code {0}.", ((int)transferError).ToString()));
						}
						catch (Exception ex1)
						{
							LogMessage(EntryPtMsgType.ERROR_MSG, string.Format("QueueImportRequest(): xfr failed. And getting error code failed with exception. Ex: {0}.", ex1.Message));
						}
						bExit = true;
						return false;
					case TransferState.ABORTED_STATE:
						LogMessage(EntryPtMsgType.INFO_MSG, string.Format("Xfr from {0} to {1} is aborted.", srcUml, destUml));
						bExit = true;
						return false;
				}	//end of switch
	
				// Any state not handled above keeps the loop polling.
				if ((TransferState)objState == TransferState.DONE_STATE)
				{
					return true;
				}
			}	//end of while	
			return false;
		}

		/// <summary>
		/// Only an exact ".mpg" extension counts; any other extension, or a path that cannot be
		/// built, gives false.
		/// </summary>
		private bool IsMediaFile(string fileName)
		{
			try
			{
				FileInfo fileInfo = new FileInfo(string.Format("{0}\\{1}", m_sourceBin, fileName));
				if (fileInfo.Extension == ".mpg")
				{
					return true;
				}
			}
			catch (Exception)
			{
			}
			return false;
		}

		public void SetAppServerLog(IAppServer appServer)
		{
			// If no log is returned, this message goes to the event log because m_logger is still
			// null.
			m_logger = appServer.CreateLog("MelletorBinService");
			if (m_logger == null) 
			{
				LogMessage(EntryPtMsgType.ERROR_MSG, "CreateLog for MelletorBin failed. returned null");
			}
		}

		public void SetTransferQueue(IXfrQueue iXferQueue)
		{
			m_iXfrQueue = iXferQueue;
		}

		/// <summary>
		/// Creates the destination bin and a sibling "_Temp" bin if missing, e.g. DS\Grp gives
		/// CreateBin("DS", "Grp") and CreateBin("DS", "Grp_Temp"). A null manager or bin failure
		/// throws, which aborts construction.
		/// </summary>
		public void SetMediaManager(IAppServer appServer)
		{
			m_iMediaMgr = appServer.CreateMediaMgr("MelletorBinService");
			if (m_iMediaMgr == null) 
			{
				LogMessageAndThrowException("CreateMediaMgr for MelletorBin failed. returned null");
			}

			string destFullBinStr = string.Format("edl/cmf//local/{0}", m_destBin.Replace('\\', '/'));
			try
			{
				//create destination bins if not already exist
				if (! m_iMediaMgr.BinExists(destFullBinStr))
				{
					int idx = m_destBin.IndexOf('\\');
					m_iMediaMgr.CreateBin(m_destBin.Substring(0, idx), m_destBin.Substring(idx+1, m_destBin.Length - (idx+1)));
					LogMessage(EntryPtMsgType.INFO_MSG, string.Format("Destination bin {0} has been created", m_destBin));
				}

				//a temp bin off the destination bin for storing the clips (non-basic clips) splitted from EDL target file list
				string destTempFullBinStr = string.Format("{0}_Temp", destFullBinStr);
				if (! m_iMediaMgr.BinExists(destTempFullBinStr))
				{
					string destTempPartialBinStr = string.Format("{0}_Temp", m_destBin);
					int idx = destTempPartialBinStr.IndexOf('\\');
					m_iMediaMgr.CreateBin(destTempPartialBinStr.Substring(0, idx), destTempPartialBinStr.Substring(idx+1, destTempPartialBinStr.Length - (idx+1)));
					LogMessage(EntryPtMsgType.INFO_MSG, string.Format("Temp destination bin {0} has been created", destTempPartialBinStr));
				}
			}
			catch (Exception ex1)
			{
				LogMessageAndThrowException(string.Format("Preparing destination bins failed. Exception: {0}", ex1.Message));
			}
		}

		/// <summary>
		/// Reports licensed only when the lookup returns a nonzero value.
		/// </summary>
		private bool IsLicensed()
		{
			LicenseHandlerClass lc = new LicenseHandlerClass();
			uint retval = ((ILicenseHandler)lc).LcFindLicense("K2-MelletorService", 0u);
			if (retval <= 0u)
				return false;
			return true;
		}

		/// <summary>
		/// An empty folder sets the watermark to now, so every later EDL counts as new. Otherwise
		/// the newest EDL's time and path are recorded, and other EDLs with that same time go into
		/// the tie list.
		/// </summary>
		private void GetLastCreatedFileInfo()
		{
			DateTime listTime = DateTime.Now;
			string [] files = Directory.GetFiles(m_sourceBin);
			if (files.Length == 0)
			{
				m_lastCreateTime = listTime;
				return;
			}
			for (int i=0; i<files.Length; i++) 
			{
				FileInfo fi = new FileInfo(files[i]);
				if (fi.Extension != ".edl")
					continue;

				if (fi.CreationTime > m_lastCreateTime)
				{
					m_lastCreateTime = fi.CreationTime;
					m_lastCreateFile = files[i];
					m_doneFiles.Clear();	//only keep the last file
				}
				else if (fi.CreationTime == m_lastCreateTime)
				{
					m_doneFiles.Add(files[i]);
				}
			}	//end of for
		}


		/// <summary>
		/// Without a logger, errors and warnings go to the event log with matching entry types and
		/// everything else as a default entry.
		/// </summary>
		private void LogMessage(EntryPtMsgType msgType, string errMsg)
		{
			if (m_logger != null) 
			{
				m_logger.LogMsg(msgType, 0, errMsg);
			}
			else 
			{
				if (msgType == EntryPtMsgType.ERROR_MSG) 
				{
					EventLog.WriteEntry("MelletorBinService", errMsg, EventLogEntryType.Error);
				} 
				else if (msgType == EntryPtMsgType.WARN_MSG) 
				{
					EventLog.WriteEntry("MelletorBinService", errMsg, EventLogEntryType.Warning);
				} 
				else 
				{
					EventLog.WriteEntry("MelletorBinService", errMsg);
				}
			}
		}

		/// <summary>
		/// Logs at fatal level, or to the event log as an error, and always throws an Exception
		/// carrying the same message.
		/// </summary>
		private void LogMessageAndThrowException(string errMsg)
		{
			if (m_logger != null)
			{
				m_logger.LogMsg(EntryPtMsgType.FATAL_MSG, 0, errMsg);
			}
			else 
			{
				EventLog.WriteEntry("MelletorBinService", errMsg, EventLogEntryType.Error);
			}
			throw new Exception(errMsg);
		}
	}//end of class GarleVik
}//end of namespace GarleVik
