/*
 * Turns OCR table rows into Weld records in three lookups: the column map takes a logical field
 * name to header text, the trimmed header row takes that text to a column index, and each row's
 * cell at that index becomes the field value.
 */
using System;
using System.Collections.Generic;

namespace TorvoFen
{
    public static class OcrMapping
    {
        public static Dictionary<string, string> DefaultColMap = new Dictionary<string, string>() { { "lineNumber", "管线号" }, { "spec", "规格" }, { "material", "材质" }, { "thickness", "壁厚" }, { "remark", "备注" } };
        public static List<Weld> RowsToWeldSpecs(List<string[]> rows, string[] header, Dictionary<string, string> colMap)
        {
            List<Weld> ws = new List<Weld>();
            string[] hdr = header ?? new string[0];
            var map = colMap ?? new Dictionary<string, string>();
            var idx = new Dictionary<string, int>();
            // For duplicate header names the first column wins, and a null header counts as an
            // empty name.
            for (int i = 0; i < hdr.Length; i++) { var hn = (hdr[i] == null ? "" : hdr[i]).Trim(); if (!idx.ContainsKey(hn)) idx[hn] = i; }
            foreach (string[] row in rows ?? new List<string[]>())
            {
                Weld w = new Weld() { LineNumber = F("lineNumber"), Spec = F("spec"), Material = F("material"), Thickness = F("thickness"), Remark = F("remark") };
                // A row is dropped when every mapped cell is missing or blank, so short or empty
                // rows add nothing.
                if (w.LineNumber != "" || w.Spec != "" || w.Material != "" || w.Thickness != "" || w.Remark != "") ws.Add(w);
                String F(string field)
                {
                    if (!map.ContainsKey(field)) return "";
                    string colName = map[field];
                    if (!idx.ContainsKey(colName)) return "";
                    int ci = idx[colName];
                    // An index past the row's end or a null cell reads as empty.
                    string v = (row != null && ci < row.Length && row[ci] != null) ? row[ci] : "";
                    return v.Trim();
                }
            }
            return ws;
        }
    }
}
