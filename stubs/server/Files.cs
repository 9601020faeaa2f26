// Stands in for the back office's file exports: the expertise zip (expertise.js, device type
// images, indicator images, report templates, expertiseLabels.sql) and the catalogue zip (one SQLite
// file per device type), built from the data folder, plus small generated PNG images.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using SQLite;

namespace dorvefen.server
{
    /// <summary>
    /// Builds the two zip downloads in memory from the data folder. BuildExpertiseZip copies
    /// expertise.json as expertise.js and adds each image the expertise names once: the file in the
    /// expertise folder if it exists, otherwise a generated 16x16 single-colour PNG. It also adds
    /// the templates and a label database read from labels.txt. BuildCatalogZip adds one SQLite
    /// file per device type in catalog.json. Each database is written to a temporary file, read
    /// back as bytes, then deleted.
    /// </summary>
    public static class Files
    {
        /// <summary>
        /// expertise/expertise.json becomes expertise.js; every image the expertise names
        /// (device types, visual states, maintenance statuses, next-maintenance results) is taken
        /// from expertise/images if there, else generated in the colour the expertise gives it.
        /// </summary>
        public static byte[] BuildExpertiseZip(ServerData data)
        {
            string folder = data.PathOf("expertise");
            string json = File.ReadAllText(Path.Combine(folder, "expertise.json"));
            JsonNode expertise = JsonNode.Parse(json);
            var entries = new Dictionary<string, byte[]> { { "expertise.js", Encoding.UTF8.GetBytes(json) } };

            foreach (JsonNode deviceType in expertise["DeviceTypeCodes"].AsArray())
            {
                AddImage(entries, folder, "images/" + (string)deviceType["DeviceTypeImageName"] + ".png", (string)deviceType["DeviceTypeColor"]);
                foreach (JsonNode finding in deviceType["Constats"]?.AsArray() ?? new JsonArray())
                {
                    AddIndicators(entries, folder, "indicators/VisualStatus/", finding);
                }
                foreach (JsonNode maintenance in deviceType["Maintenances"]?.AsArray() ?? new JsonArray())
                {
                    foreach (JsonNode status in maintenance["Constats"]?.AsArray() ?? new JsonArray())
                    {
                        AddIndicators(entries, folder, "indicators/Maintenance/", status);
                    }
                }
            }
            foreach (JsonNode result in expertise["NextMaintenanceDateResults"]?.AsArray() ?? new JsonArray())
            {
                AddImage(entries, folder, "indicators/Maintenance/" + (string)result["PictureName"], (string)result["ColorCode"]);
            }
            foreach (string template in Directory.GetFiles(Path.Combine(folder, "templates")))
            {
                entries["templates/" + Path.GetFileName(template)] = File.ReadAllBytes(template);
            }
            entries["expertiseLabels.sql"] = BuildLabelsDatabase(Path.Combine(folder, "labels.txt"));
            return Zip(entries);
        }

        /// <summary>
        /// catalog.json maps each device type code to rows [Reference, PropertyDefCode, Value,
        /// Translation]; each device type gives ib2diag.{code}.sql with table CatalogueItem.
        /// </summary>
        public static byte[] BuildCatalogZip(ServerData data)
        {
            var catalog = data.Read<Dictionary<string, List<List<string>>>>("catalog.json");
            var entries = new Dictionary<string, byte[]>();
            foreach (var deviceType in catalog)
            {
                entries[$"ib2diag.{deviceType.Key}.sql"] = BuildDatabase(
                    "CREATE TABLE \"CatalogueItem\" (\"Reference\" varchar, \"PropertyDefCode\" varchar, \"Value\" varchar, \"Translation\" varchar)",
                    "INSERT INTO \"CatalogueItem\" (\"Reference\", \"PropertyDefCode\", \"Value\", \"Translation\") VALUES (?, ?, ?, ?)",
                    deviceType.Value.Select(row => row.Cast<object>().ToArray()));
            }
            return Zip(entries);
        }

        /// <summary>
        /// labels.txt holds one label a line: code|culture|text.
        /// </summary>
        private static byte[] BuildLabelsDatabase(string labelsFile)
        {
            var rows = File.ReadAllLines(labelsFile)
                .Where(line => !line.StartsWith("#") && line.Count(c => c == '|') >= 2)
                .Select(line => line.Split('|', 3))
                .Select(parts => new object[] { parts[0].Trim(), parts[1].Trim(), parts[2].Trim() });
            return BuildDatabase(
                "CREATE TABLE \"ExpertiseLabelModel\" (\"LabelCode\" varchar, \"CultureCode\" varchar, \"Traduction\" varchar)",
                "INSERT INTO \"ExpertiseLabelModel\" (\"LabelCode\", \"CultureCode\", \"Traduction\") VALUES (?, ?, ?)",
                rows);
        }

        private static byte[] BuildDatabase(string createSql, string insertSql, IEnumerable<object[]> rows)
        {
            string file = Path.Combine(Path.GetTempPath(), "dorvefen-server-" + Guid.NewGuid().ToString("N") + ".sql");
            try
            {
                using (var connection = new SQLiteConnection(file))
                {
                    connection.Execute(createSql);
                    connection.RunInTransaction(() =>
                    {
                        foreach (object[] row in rows)
                        {
                            connection.Execute(insertSql, row);
                        }
                    });
                }
                return File.ReadAllBytes(file);
            }
            finally
            {
                File.Delete(file);
            }
        }

        private static void AddIndicators(Dictionary<string, byte[]> entries, string folder, string path, JsonNode finding)
        {
            AddImage(entries, folder, path + (string)finding["SelectedImageName"], (string)finding["ColorHexaCode"]);
            AddImage(entries, folder, path + (string)finding["UnSelectedImageName"], "#DDDDDD");
        }

        private static void AddImage(Dictionary<string, byte[]> entries, string folder, string entryName, string color)
        {
            if (entryName.EndsWith("/") || entryName.EndsWith("/.png") || entries.ContainsKey(entryName))
            {
                return;
            }
            string file = Path.Combine(folder, entryName);
            entries[entryName] = File.Exists(file) ? File.ReadAllBytes(file) : Png(color);
        }

        private static byte[] Zip(Dictionary<string, byte[]> entries)
        {
            using (var stream = new MemoryStream())
            {
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    foreach (var entry in entries)
                    {
                        using (Stream entryStream = archive.CreateEntry(entry.Key).Open())
                        {
                            entryStream.Write(entry.Value, 0, entry.Value.Length);
                        }
                    }
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A 16x16 PNG of one colour ("#RRGGBB" or "RRGGBB"; grey when missing).
        /// </summary>
        public static byte[] Png(string color)
        {
            string hex = (color ?? "808080").TrimStart('#');
            int rgb = hex.Length == 6 ? Convert.ToInt32(hex, 16) : 0x808080;
            const int size = 16;
            var pixels = new MemoryStream();
            for (int y = 0; y < size; y++)
            {
                pixels.WriteByte(0);
                for (int x = 0; x < size; x++)
                {
                    pixels.WriteByte((byte)(rgb >> 16));
                    pixels.WriteByte((byte)(rgb >> 8));
                    pixels.WriteByte((byte)rgb);
                }
            }
            var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
            {
                pixels.WriteTo(zlib);
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            WriteChunk(png, "IHDR", new byte[] { 0, 0, 0, size, 0, 0, 0, size, 8, 2, 0, 0, 0 });
            WriteChunk(png, "IDAT", compressed.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void WriteChunk(Stream png, string type, byte[] content)
        {
            byte[] typeAndContent = Encoding.ASCII.GetBytes(type).Concat(content).ToArray();
            WriteBigEndian(png, (uint)content.Length);
            png.Write(typeAndContent);
            WriteBigEndian(png, Crc32(typeAndContent));
        }

        private static void WriteBigEndian(Stream stream, uint value)
        {
            stream.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }

        private static uint Crc32(byte[] bytes)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
            }
            return ~crc;
        }
    }
}
