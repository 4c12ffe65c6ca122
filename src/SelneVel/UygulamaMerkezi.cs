/*
 * Plain data models for applications, their attachments, recorded versions with per-file entries,
 * and a status record; only Surum has logic, a path lookup over its file list.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Collections.Generic;

namespace SelneVel
{
    // =================== MODELLER ===================
    sealed class Attachment { public string Path, Hedef; }

    sealed class UygTanim
    {
        public string Id, Name, Kategori, Kind, Exe, Klasor, Renk, Ikon, Url, VpnUrl;
        public string Aciklama, Klon, Page, KaynakDosya;
        public int Port;
        public List<Attachment> Ekler = new List<Attachment>();

        /// <summary>
        /// Case-sensitive match against three exact values, so a Kind of "EXE" or null gives false.
        /// </summary>
        public bool DosyaliMi { get { return Kind == "exe" || Kind == "hub" || Kind == "web"; } }
    }

    sealed class DosyaKayit { public string Path; public long Boyut; public long Tarih; }

    sealed class Surum
    {
        public string Id, Name, Publication, Makine;
        public List<DosyaKayit> Dosyalar = new List<DosyaKayit>();

        public DosyaKayit FindFile(string yol)
        {
            // Linear scan ignoring case: with duplicate paths the first listed entry wins, and no
            // match yields null.
            foreach (var d in Dosyalar)
                if (string.Equals(d.Path, yol, StringComparison.OrdinalIgnoreCase)) return d;
            return null;
        }
    }

    /// <summary>
    /// Ilerleme starts at -1, and the strings start empty rather than null.
    /// </summary>
    sealed class AppStatus { public string Durum = "", Mesaj = ""; public int Ilerleme = -1; }
}
