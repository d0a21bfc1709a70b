/*
 * Reads entries out of zip archives on disk and builds zip archives in memory using Ionic.Zip.
 * GetZipFile extracts the requested entries into a memory stream, and ImageToSprite turns one
 * image entry into a sprite pivoted at its center. SaveToZipBytes serializes an object to indented
 * UTF-8 XML and stores it as one entry stamped with the current time. Read failures are logged as
 * warnings and returned as null.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using Ionic.Zip;
using UnityEngine;

namespace XR.General
{
	public static class ZipUtilities
	{
		public static Stream GetZipFile( string zipFile, params string[] entryNames )
		{
			Stream stream = new MemoryStream();
			try
			{
				using (var zip = ZipFile.Read(zipFile))
				{
					foreach (var entry in zip)
					{
						// All matching entries are written into the same stream, so requesting two
						// names that both exist yields their bytes back to back.
						if (Array.Exists(entryNames, s => s == entry.FileName))
						{
							entry.Extract(stream);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Debug.LogWarning("Exception extracting " + entryNames[0] + " from package " + zipFile + ": " + ex.AllMessages());
				return null;
			}

			// Null is returned when no entry matched or all matches were empty.
			if (stream.Length == 0)
			{
				return null;
			}
			stream.Position = 0L;

			return stream;
		}
		
		public static Sprite ImageToSprite( string zipFile, string imageName )
		{
			try
			{
				byte[] data = null;
				using (Stream stream = GetZipFile(zipFile, imageName))
				{
					if (stream != null && stream.Length > 0)
					{
						data = new byte[stream.Length];
						stream.Read(data, 0, data.Length);
					}
				}
				if (data != null)
				{
					var texture = new Texture2D(2, 2);
					texture.LoadImage(data);

					return Sprite.Create(texture, new Rect(0.0f, 0.0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
				}
			}
			catch (Exception ex)
			{
				Debug.LogWarning("Exception converting image " + imageName + " from zip " + zipFile + ": " + ex.AllMessages());
			}

			return null;
		}

		public static byte[] SaveToZipBytes<T>(T dataToSerialize, string fileNameWhenZipped)
		{
			if (!Path.HasExtension(fileNameWhenZipped))
			{
				// A name such as "data" becomes "data.xml", while "data.bin" is kept as it is.
				fileNameWhenZipped += ".xml";
			}

			byte[] bytes = null;

			XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
			// The single empty prefix/namespace pair stops XmlSerializer from adding its default
			// xsi and xsd declarations to the root element.
			ns.Add("", "");

			using ( MemoryStream ms = new MemoryStream() )
			{
				XmlWriterSettings settings = new XmlWriterSettings
				{
					Encoding = Encoding.UTF8,
					Indent = true
				};
				using ( XmlWriter xw = XmlWriter.Create( ms, settings ) )
				{
					new XmlSerializer( typeof(T) ).Serialize( xw, dataToSerialize, ns );
					ms.Position = 0;

					using ( MemoryStream zipped = new MemoryStream() )
					{
						using ( ZipFile zip = new ZipFile() )
						{
							zip.AddEntry( fileNameWhenZipped, ms ).ModifiedTime = DateTime.Now;
							zip.Save( zipped );
						}

						bytes = zipped.ToArray();
					}
				}
			}

			return bytes;
		}
	}
}
