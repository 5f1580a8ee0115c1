/*
 * Holds one inquiry's saved state: whether it was quoted, a free-text note, and when it was saved.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Security.Cryptography;

internal sealed class InquiryRecord {
    public bool Quoted;
    public string Note;
    public DateTimeOffset SavedAt;
}
