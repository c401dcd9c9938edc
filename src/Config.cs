using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace CytaNor
{
    /// <summary>
    /// Uç noktaların yapılandırması. Sıralama: uygulama klasöründeki "appsettings.json" → ortam
    /// değişkeni → varsayılan. Dosya yoksa ya da okunamazsa varsayılanlar kullanılır.
    /// </summary>
    public static class Config
    {
        private static readonly JObject? _config;

        static Config()
        {
            try
            {
                string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
                if (File.Exists(p))
                    _config = JObject.Parse(File.ReadAllText(p));
                else
                    _config = new JObject();
            }
            catch
            {
                _config = new JObject();
            }
        }

        private static string Get(string key, string defaultValue)
        {
            string? v = _config?[key]?.ToString();
            if (v == null)
                v = Environment.GetEnvironmentVariable(key) ?? defaultValue;
            return v;
        }

        /// <summary>API taban adresi.</summary>
        public static string ApiBaseUrl => Get("ApiBaseUrl", "https://transcribe-portal.example/api");

        /// <summary>Web arayüzü taban adresi.</summary>
        public static string WebBaseUrl => Get("WebBaseUrl", "https://transcribe-portal.example");

        /// <summary>Güncelleme indirme sayfası.</summary>
        public static string UpdateDownloadUrl => Get("UpdateDownloadUrl", "https://transcribe-portal.example/downloads");

        /// <summary>Satın alma sayfası.</summary>
        public static string PurchaseUrl => Get("PurchaseUrl", "https://transcribe-portal.example/pricing.php");
    }
}
