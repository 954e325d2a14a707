/*
 * Stores birth records as tab-separated UTF-8 lines in records.txt beside the program. Save writes
 * eight columns per record. Load reads them back, skipping lines with fewer than six columns or an
 * unparsable date, and treats missing or unknown type and gender columns as Unknown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using SoulFormula.Astro;

namespace SoulFormula.Core
{
    // Сохранённая запись даты рождения.
    public sealed class Record
    {
        public string Name { get; set; }
        public DateTime Local;
        public PersonType Type;
        public Gender Gender;
        /// <summary>
        /// These defaults apply when a record is built without setting these fields.
        /// </summary>
        public bool UseMoscow = true;
        public TimeSpan Offset = TimeSpan.FromHours(3);
        public double Latitude = 55.7558;
        public double Longitude = 37.6173;

        public override string ToString()
        {
            return Name + "   " + Local.ToString("dd.MM.yyyy HH:mm:ss");
        }
    }

    // Список записей хранится в текстовом файле рядом с программой, поля через табуляцию.
    public static class Records
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Resolved against the application base directory, not the current working directory.
        /// </summary>
        public static string FilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "records.txt"); }
        }

        public static List<Record> Load()
        {
            var list = new List<Record>();
            if (!File.Exists(FilePath)) return list;
            foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                var parts = line.Split('\t');
                DateTime local;
                // The date must be exactly yyyy-MM-dd HH:mm:ss in invariant culture, the same form
                // that Save writes.
                if (parts.Length < 6 || !DateTime.TryParseExact(parts[1], "yyyy-MM-dd HH:mm:ss", Inv, DateTimeStyles.None, out local))
                    continue;
                list.Add(new Record
                {
                    Name = parts[0],
                    Local = local,
                    UseMoscow = parts[2] == "MSK",
                    Offset = TimeSpan.FromMinutes(double.Parse(parts[3], Inv)),
                    Latitude = double.Parse(parts[4], Inv),
                    Longitude = double.Parse(parts[5], Inv),
                    Type = parts.Length > 6 && parts[6] == "solar" ? PersonType.Solar
                         : parts.Length > 6 && parts[6] == "lunar" ? PersonType.Lunar
                         : default(PersonType),
                    Gender = parts.Length > 7 && parts[7] == "m" ? Gender.Male
                           : parts.Length > 7 && parts[7] == "f" ? Gender.Female
                           : default(Gender)
                });
            }
            return list;
        }

        public static void Save(List<Record> list)
        {
            var sb = new StringBuilder();
            foreach (var r in list)
            {
                // Tabs in the name become spaces so that the name cannot shift the later columns.
                sb.Append(r.Name.Replace('\t', ' ')).Append('\t')
                  .Append(r.Local.ToString("yyyy-MM-dd HH:mm:ss", Inv)).Append('\t')
                  .Append(r.UseMoscow ? "MSK" : "UTC").Append('\t')
                  .Append(r.Offset.TotalMinutes.ToString(Inv)).Append('\t')
                  .Append(r.Latitude.ToString(Inv)).Append('\t')
                  .Append(r.Longitude.ToString(Inv)).Append('\t')
                  .Append(r.Type == PersonType.Solar ? "solar" : r.Type == PersonType.Lunar ? "lunar" : "").Append('\t')
                  .Append(r.Gender == Gender.Male ? "m" : r.Gender == Gender.Female ? "f" : "")
                  .AppendLine();
            }
            // The whole file is rewritten on every save.
            File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
        }
    }
}
