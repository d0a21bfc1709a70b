/*
 * Defines XML-serializable cache entries for panoramic and scan files whose name, size and GUID
 * are read from the wrapped PanoramicFile or CADFile, so that object must be set before those
 * properties are used.
 */
using System;
using System.Xml.Serialization;
using XR.External;

namespace XR.ManageCache
{
	[Serializable]
	[XmlType]
	public class PanoramicCachedFile : ExperienceCachedFile
	{
		[XmlElement]
		public PanoramicFile PanoramicFile;

		/// <summary>
		/// XmlSerializer needs a public parameterless constructor to create instances while
		/// deserializing.
		/// </summary>
		public PanoramicCachedFile()
		{
		}

		/// <summary>
		/// Passes shared details to ExperienceCachedFile and tags the entry as panoramic;
		/// PanoramicFile is left unset.
		/// </summary>
		public PanoramicCachedFile(long fileSize, string guid, string fileName, DateTime dateCreated, Experience experience, CADFile cadFile, string cacheFilePath, 
			string filePath, string linkedLayoutName = null)
			: base(dateCreated, experience, cadFile, cacheFilePath, filePath, linkedLayoutName)
		{
			FileType = CachedFileType.Panoramic;
		}

		/// <summary>
		/// Sets the file type and marks the entry identified, as the scan constructor also does.
		/// </summary>
		public PanoramicCachedFile(string filePath, DateTime dateCreated, PanoramicFile panoramicExperience, Experience experience)
		{
			FileType = CachedFileType.Panoramic;
			PanoramicFile = panoramicExperience;

			FilePath = filePath;
			Experience = experience;
			DateCreated = dateCreated;

			IsIdentified = true;
		}

		public override string FileName => PanoramicFile.Name;
		public override long FileSize => PanoramicFile.FileSize;
		public override string Guid => PanoramicFile.Id.ToString();
	}

	[Serializable]
	[XmlType]
	public class ScanCachedFile : CachedFile
	{
		[XmlElement]
		public CADFile ScanFile;

		public ScanCachedFile()
		{
		}

		public ScanCachedFile(string filePath, DateTime dateCreated, CADFile scanFile)
		{
			FileType = CachedFileType.Scan;
			ScanFile = scanFile;

			FilePath = filePath;
			DateCreated = dateCreated;

			IsIdentified = true;
		}

		public override string FileName => ScanFile.Name;
		public override long FileSize => ScanFile.FileSize;
		public override string Guid => ScanFile.Id.ToString();
	}
}
