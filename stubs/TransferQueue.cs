// Stand-in for the K2 transfer queue's import (GrassValley.Mseries.TransferQueue). An item is transferred
// when it is added: the source "localhost/mpgFile/<file path>" becomes the clip asset
// "localhost/explodedFile/<volume>/<bin>/<clip>" in the folder layout of MediaMgrClass, holding a copy of
// the file, an index file and the clip's XML. It does not decode MPEG: a clip's length in fields is its
// source file's size in bytes, and it has one video track and no audio. No other hosts, no real queue.
using System;
using System.Collections;
using System.IO;
using System.Security;
using GrassValley.Mseries.MediaMgr;

namespace GrassValley.Mseries.TransferQueue
{
	public enum TransferState
	{
		PENDING_STATE,
		TRANSFERRING_STATE,
		DONE_STATE,
		ERROR_STATE,
		ABORTED_STATE
	}

	public interface IXfrQueue
	{
		void AddXfrItem(string source, string target, string name, out int token);
		void GetXfrItemProperty(int token, string propertyName, out object value);
	}

	public class XfrQueueClass : IXfrQueue
	{
		private const string SourcePrefix = "localhost/mpgFile/";
		private const string TargetPrefix = "localhost/explodedFile/";
		private Hashtable m_items = new Hashtable();	//token -> object[] {state, errorcode}
		private int m_lastToken = 0;

		public void AddXfrItem(string source, string target, string name, out int token)
		{
			object[] item;
			try
			{
				ImportClip(source.Substring(SourcePrefix.Length), target.Substring(TargetPrefix.Length));
				item = new object[] {TransferState.DONE_STATE, 0};
			}
			catch (Exception ex)
			{
				item = new object[] {TransferState.ERROR_STATE, ex.HResult};
			}
			lock (m_items)
			{
				token = ++m_lastToken;
				m_items[token] = item;
			}
		}

		public void GetXfrItemProperty(int token, string propertyName, out object value)
		{
			object[] item;
			lock (m_items)
			{
				item = (object[]) m_items[token];
			}
			if (item == null || (propertyName != "state" && propertyName != "errorcode"))
			{
				throw new ArgumentException(string.Format("No property {0} of transfer {1}", propertyName, token));
			}
			value = (propertyName == "state") ? item[0] : item[1];
		}

		private void ImportClip(string sourceFile, string targetClip)
		{
			long fields = new FileInfo(sourceFile).Length;
			string clipName = targetClip.Substring(targetClip.LastIndexOf('/')+1);
			string folder = MediaMgrClass.GetAssetFolder(MediaMgrClass.UmlPrefix + targetClip);
			string mediaFile = folder + sourceFile.Substring(sourceFile.LastIndexOfAny(new char[] {'\\', '/'})+1);
			string indexFile = folder + clipName + "_index.idx";

			Directory.CreateDirectory(folder);
			File.Copy(sourceFile, mediaFile, true);
			File.WriteAllBytes(indexFile, new byte[0]);
			string clipXml = string.Format("<?xml version=\"1.0\" ?><XML xmlns=\"PdrDB__1.0\"><Header Version=\"1.0\"/><Data>"
				+ "<Movie MarkIn=\"0\" MarkOut=\"{0}\"><TrackCount NumAudio=\"0\"/>"
				+ "<Track TrackType=\"PdrVideoTrack\" TrackNumber=\"1\" TrackLength=\"{0}\" NumSegments=\"1\">"
				+ "<Segment SegmentIndex=\"0\" Duration=\"{0}\" NaturalDuration=\"{0}\" StartPosition=\"0\">"
				+ "<MediaSegment FileName=\"{1}\" IndexFileName=\"{2}\" MediaIn=\"0\" MediaOut=\"{0}\" MinMediaIn=\"0\" MaxMediaOut=\"{0}\"/>"
				+ "</Segment></Track></Movie></Data></XML>", fields, SecurityElement.Escape(mediaFile), SecurityElement.Escape(indexFile));
			File.WriteAllText(folder + MediaMgrClass.AssetXmlFile, clipXml);
		}
	}
}
