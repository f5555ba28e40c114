// Stand-in for the K2 media manager (GrassValley.Mseries.MediaMgr). It keeps assets on disk, laid out as
// GarleVik.cs lays out program folders: the bin "edl/cmf//local/<volume>/<bin>" is the folder
// <volume>\media\<bin>, and the asset "edl/cmf//local/<volume>\<bin>/<name>" (or "/" between volume and
// bin) is the folder <volume>\media\<bin>\<name>.cmf\ with the asset's XML in asset.xml. There is no
// database: no alias counts, no other properties than "dropFrame+videoFormatStr".
using System;
using System.IO;
using GrassValley.Mseries.Editor;

namespace GrassValley.Mseries.MediaMgr
{
	public interface IMediaMgr
	{
		bool BinExists(string binUml);
		void CreateBin(string volume, string bin);
		bool AssetExists(string assetUml);
		void CreateAssetFromXml(string assetUml, string xml);
		object GetProperty(string assetUml, string propertyNames);
		ISimpleEditor CreateEditor(string assetUml);
		void DeleteAsset(string assetUml);
	}

	public class MediaMgrClass : IMediaMgr
	{
		public const string AssetXmlFile = "asset.xml";
		public const string UmlPrefix = "edl/cmf//local/";
		private string m_videoStandard;

		public MediaMgrClass(string videoStandard)
		{
			m_videoStandard = videoStandard;
		}

		private static string GetBinFolder(string volume, string bin)
		{
			return string.Format("{0}\\media\\{1}", volume, bin);
		}

		private static string GetAssetFolder(string volume, string bin, string name)
		{
			return string.Format("{0}\\{1}.cmf\\", GetBinFolder(volume, bin), name);
		}

		//"<volume>\<bin>" or "<volume>/<bin>": the bin is the last part, the volume may hold '/' itself
		private static string[] SplitVolumeAndBin(string volumeAndBin)
		{
			int idx = volumeAndBin.LastIndexOfAny(new char[] {'\\', '/'});
			return new string[] {volumeAndBin.Substring(0, idx), volumeAndBin.Substring(idx+1)};
		}

		public static string GetAssetFolder(string assetUml)
		{
			string path = assetUml.Substring(UmlPrefix.Length);
			int idx = path.LastIndexOf('/');
			string[] volumeAndBin = SplitVolumeAndBin(path.Substring(0, idx));
			return GetAssetFolder(volumeAndBin[0], volumeAndBin[1], path.Substring(idx+1));
		}

		public bool BinExists(string binUml)
		{
			string[] volumeAndBin = SplitVolumeAndBin(binUml.Substring(UmlPrefix.Length));
			return Directory.Exists(GetBinFolder(volumeAndBin[0], volumeAndBin[1]));
		}

		public void CreateBin(string volume, string bin)
		{
			Directory.CreateDirectory(GetBinFolder(volume, bin));
		}

		public bool AssetExists(string assetUml)
		{
			return File.Exists(GetAssetFolder(assetUml) + AssetXmlFile);
		}

		public void CreateAssetFromXml(string assetUml, string xml)
		{
			string folder = GetAssetFolder(assetUml);
			Directory.CreateDirectory(folder);
			File.WriteAllText(folder + AssetXmlFile, xml);
		}

		public object GetProperty(string assetUml, string propertyNames)
		{
			if (propertyNames != "dropFrame+videoFormatStr" || ! AssetExists(assetUml))
			{
				throw new ArgumentException(string.Format("No property {0} of asset {1}", propertyNames, assetUml));
			}
			return new object[] {m_videoStandard == "NTSC", m_videoStandard};
		}

		public ISimpleEditor CreateEditor(string assetUml)
		{
			if (! AssetExists(assetUml))
			{
				throw new ArgumentException(string.Format("Asset {0} does not exist", assetUml));
			}
			return new SimpleEditorClass(GetAssetFolder(assetUml));
		}

		public void DeleteAsset(string assetUml)
		{
			Directory.Delete(GetAssetFolder(assetUml), true);
		}
	}
}
