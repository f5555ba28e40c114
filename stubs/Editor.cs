// Stand-in for the K2 simple editor (GrassValley.Mseries.Editor) on one asset folder of MediaMgrClass.
// It reads and writes the asset's XML: StripeTimecode stores the start timecode as the Movie element's
// StartTimecode attribute. There is no renderer here: a thumbnail is a blank placeholder file.
using System;
using System.IO;
using System.Xml;
using GrassValley.Mseries.MediaMgr;

namespace GrassValley.Mseries.Editor
{
	public interface ISimpleEditor
	{
		void GetXml(string section, out string xml);
		void StripeTimecode(string startTimecode);
		void CreateThumbnail(int field);
		void Detach();
	}

	public class SimpleEditorClass : ISimpleEditor, IDisposable
	{
		private string m_assetFolder;

		public SimpleEditorClass(string assetFolder)
		{
			m_assetFolder = assetFolder;
		}

		public void GetXml(string section, out string xml)
		{
			xml = File.ReadAllText(m_assetFolder + MediaMgrClass.AssetXmlFile);
		}

		public void StripeTimecode(string startTimecode)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.Load(m_assetFolder + MediaMgrClass.AssetXmlFile);
			XmlElement movie = (XmlElement) xmlDoc.GetElementsByTagName("Movie", "PdrDB__1.0")[0];
			movie.SetAttribute("StartTimecode", startTimecode);
			xmlDoc.Save(m_assetFolder + MediaMgrClass.AssetXmlFile);
		}

		public void CreateThumbnail(int field)
		{
			File.WriteAllBytes(m_assetFolder + "thumbnail", new byte[0]);
		}

		//the editor holds no open handle on the asset
		public void Detach()
		{
		}

		public void Dispose()
		{
		}
	}
}
