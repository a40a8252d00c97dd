/*
 * Opens an E57 file and parses it into an E57Root. The fixed header gives the XML section's
 * position and length, the XML describes each scan, and each scan then decodes its binary points.
 * Parse errors are caught and reported through IsValid and ErrorMesage, while progress and
 * cancellation go through delegates set on the reader before ReadFile.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;

namespace Galmevo.EVLibrary.FileImport3D
{
	class E57Reader
	{

		E57Root _Root = null;
		SPImportE57File.StatusDelegate _StatusDelegate = null;
		SPImportE57File.StatusProgressDelegate _StatusProgressDelegate = null;
		SPImportE57File.IsCanceledDelegate _IsCanceled = null;

		public E57Reader()
		{ }

		bool _IsValid = true;
		public bool IsValid { get { return _IsValid; } }
		string _ErrorMesage = "";
		public E57Root Root { get { return _Root; } }

		public string ErrorMesage { get { return _ErrorMesage; } }

		public SPImportE57File.StatusDelegate StatusDelegate { get { return _StatusDelegate; } set { _StatusDelegate = value; } }
		public SPImportE57File.StatusProgressDelegate StatusImmediateDelegate { get { return _StatusProgressDelegate; } set { _StatusProgressDelegate = value; } }

		public SPImportE57File.IsCanceledDelegate IsCanceled { get { return _IsCanceled; } set { _IsCanceled = value; } }

		/// <summary>
		/// _Root stays null until a ReadFile call has built it, so HasData needs a completed read
		/// first.
		/// </summary>
		public bool HasData { get { return _Root.HasData; } }



		/// <summary>
		/// Any error while parsing is caught and reported through IsValid and ErrorMesage, not
		/// rethrown.
		/// </summary>
		public void ReadFile(string filename)
		{
			Console.WriteLine("Opening " + filename);

			using FileStream fs = new(filename, FileMode.Open, FileAccess.Read);

			using E57BinaryReader br = new(fs);
			// Reset on each call, so a previous failure does not linger.
			_IsValid = true;
			_ErrorMesage = "";
			try
			{
				// The file and reader are disposed when ReadFile returns, so all decoding happens
				// inside this constructor.
				_Root = new E57Root(this, br);
			}
			catch (Exception ex)
			{
				_IsValid = false;
				_ErrorMesage = ex.Message;
			}
		}
	}

	class E57Root
	{
		E57Reader _Reader = null;

		public string formatName;
		public string guid;
		public UInt32 versionMajor;
		public UInt32 versionMinor;
		public string e57LibraryVersion;
		public DateTime creationDateTime;
		public string coordinateMetadata;
		public List<E57Data3D> data3D = new();

		/// <summary>
		/// Order matters here. The header must be read from the stream start, and the XML must be
		/// parsed before ProcessBinary because it supplies each scan's offsets. The XML length is
		/// logical, so page trailers inside it are skipped.
		/// </summary>
		public E57Root(E57Reader reader, E57BinaryReader br)
		{
			_Reader = reader;
			FileHeader fh = new(br);

			br.SeekPhysicalAddress(fh.xmlPhysicalOffset);
			ProcessXml(new string(br.ReadChars((int)fh.xmlLogicalLength)));

			ProcessBinary(br);
		}

		/// <summary>
		/// True as soon as any scan holds at least one decoded point, and false when there are no
		/// scans.
		/// </summary>
		public bool HasData
		{
			get
			{
				foreach (var d in data3D)
				{
					if (d.Points.Count > 0) return true;
				}
				return false;
			}
		}

		void ProcessXml(string xml)
		{
			Console.WriteLine("Processing XML...");
			XmlDocument doc = new();
			doc.LoadXml(xml);

			XmlElement root = doc.DocumentElement;
			formatName = XmlHelpers.GetString(root, "formatName", true);
			guid = XmlHelpers.GetString(root, "guid", true);
			versionMajor = XmlHelpers.GetUInt32(root, "versionMajor", true);
			versionMinor = XmlHelpers.GetUInt32(root, "versionMinor", true);
			e57LibraryVersion = XmlHelpers.GetString(root, "e57LibraryVersion");
			creationDateTime = XmlHelpers.GetDateTime(root, "creationDateTime");
			coordinateMetadata = XmlHelpers.GetString(root, "coordinateMetadata");
			var e = XmlHelpers.Get(root, "data3D");
			// Only the direct vectorChild children are scans, not those nested in a scan.
			var list = e.SelectNodes("*[local-name()='vectorChild']");
			foreach (XmlNode n in list)
			{
				data3D.Add(E57Data3D.CreateFromXml((XmlElement)n));
			}
		}

		/// <summary>
		/// Scans are decoded one after another, in XML order, on the shared reader.
		/// </summary>
		void ProcessBinary(E57BinaryReader br)
		{
			foreach (var d in data3D)
			{
				d.ProcessBinary(_Reader, br);
			}
		}

	}

	class FileHeader
	{
		public string fileSignature;
		public UInt32 majorVersion;
		public UInt32 MinorVersion;
		public UInt64 filePhysicalLength;
		public UInt64 xmlPhysicalOffset;
		public UInt64 xmlLogicalLength;
		public UInt64 pageSize;

		/// <summary>
		/// Reads the 48-byte header in field order from the current position, which must be the
		/// start of the file.
		/// </summary>
		public FileHeader(E57BinaryReader br) // Constructor
		{
			fileSignature = new string(br.ReadChars(8)); // 8s
			majorVersion = br.ReadUInt32(); // U32
			MinorVersion = br.ReadUInt32(); // U32
			filePhysicalLength = br.ReadUInt64(); // U64
			xmlPhysicalOffset = br.ReadUInt64(); // U64
			xmlLogicalLength = br.ReadUInt64(); // U64
			pageSize = br.ReadUInt64(); // U64
		}
	}
}
