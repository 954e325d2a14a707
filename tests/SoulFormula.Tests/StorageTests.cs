/*
 * Checks that Records.Save and Records.Load round-trip through the file at Records.FilePath, and
 * that Json.Parse reads values and rejects malformed text. The storage test writes, corrupts and
 * finally deletes that real file, so it shares the file with anything else that uses it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SoulFormula.Core;
using Xunit;
using Record = SoulFormula.Core.Record;

namespace SoulFormula.Tests;

public class StorageTests
{
    [Fact]
    public void RecordsSaveAndLoadRoundTrip()
    {
        // The tab inside the first name comes back as a space. Only that name is compared; every
        // other field is compared for all three records.
        var list = new List<Record>
        {
            new Record { Name = "Анна\tМария", Local = new DateTime(1990, 2, 3, 4, 5, 6), Type = PersonType.Lunar, Gender = Gender.Female },
            new Record { Name = "Пётр", Local = new DateTime(1001, 12, 31, 23, 59, 59), UseMoscow = false,
                         Offset = new TimeSpan(-4, -30, 0), Latitude = -33.87, Longitude = 151.21, Type = PersonType.Solar, Gender = Gender.Male },
            new Record { Name = "Без типа", Local = new DateTime(2020, 1, 1) },
        };
        Records.Save(list);
        // A line with a bad date is appended, and Load skips it: three records remain.
        File.AppendAllText(Records.FilePath, "битая строка\tне дата\n");
        var back = Records.Load();
        Assert.Equal(3, back.Count);
        Assert.Equal("Анна Мария", back[0].Name);
        for (int i = 0; i < 3; i++)
        {
            Assert.Equal(list[i].Local, back[i].Local);
            Assert.Equal(list[i].UseMoscow, back[i].UseMoscow);
            Assert.Equal(list[i].Offset, back[i].Offset);
            Assert.Equal(list[i].Latitude, back[i].Latitude);
            Assert.Equal(list[i].Longitude, back[i].Longitude);
            Assert.Equal(list[i].Type, back[i].Type);
            Assert.Equal(list[i].Gender, back[i].Gender);
        }
        // Once the file is deleted, Load returns an empty list rather than throwing.
        File.Delete(Records.FilePath);
        Assert.Empty(Records.Load());
    }

    [Fact]
    public void JsonParsesValuesAndRejectsBrokenText()
    {
        var d = (Dictionary<string, object>)Json.Parse("{\"a\": {\"b\": \" текст \\u00e9\\n\"}, \"n\": -1.5e1, \"l\": [true, null]}");
        Assert.Equal("текст é", Json.Text(d, "a", "b"));
        Assert.Equal(-15.0, d["n"]);
        Assert.Equal(new List<object> { true, null }, d["l"]);
        Assert.Null(Json.Text(d, "a", "x"));
        Assert.Null(Json.Text(d, "n"));
        // The rejected inputs are, in order: trailing text, an unclosed string, a missing colon
        // and a missing comma.
        Assert.Throws<FormatException>(() => Json.Parse("{\"a\": 1} x"));
        Assert.Throws<FormatException>(() => Json.Parse("\"open"));
        Assert.Throws<FormatException>(() => Json.Parse("{\"a\" 1}"));
        Assert.Throws<FormatException>(() => Json.Parse("[1 2]"));
    }
}
