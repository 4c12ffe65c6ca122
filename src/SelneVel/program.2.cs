/*
 * Holds two plain field-only records: a folder definition with paths and three exclusion lists
 * (paths, names, regex patterns), and a folder status with text, counters, a progress value, a
 * confirmation flag and a last time.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace SelneVel
{
    sealed class KlasorTanim
    {
        public string Id;
        public string Ad;

        public string Nas;

        public string Yerel;

        public List<string> HaricYollar = new List<string>();

        public List<string> HaricAdlar = new List<string>();

        public List<Regex> HaricDesenler = new List<Regex>();
    }

    sealed class KlasorDurum
    {
        public string Id;

        public string Ad;

        public string Yerel;

        public string Nas;

        public string Durum = "";

        public string Mesaj = "Henüz eşitlenmedi";

        /// <summary>
        /// Starting at -1 keeps "no progress yet" apart from a real zero.
        /// </summary>
        public int Ilerleme = -1;
        public int Dosya;
        public int Gonderilen;
        public int Alinan;
        public int Kaldirilan;
        public int Cakisma;
        public int Hata;

        public int BekleyenKaldirma;

        /// <summary>
        /// Volatile, so a write from one thread is seen by other threads without a lock.
        /// </summary>
        public volatile bool SilmeOnayi;

        public DateTime Son = DateTime.MinValue;
    }
}
