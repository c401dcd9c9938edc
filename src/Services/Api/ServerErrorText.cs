using System;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CytaNor.Services.Api
{
    /// <summary>
    /// Sunucudan gelen JSON olmayan yanıtları (ör. nginx HTML sayfası) kullanıcıya
    /// anlaşılır bir mesaja dönüştürür; hata mesajları Türkçe karakterlerden gelen
    /// "Ã" sapkılarını onarır; ham gövdeyi konsola günlükler.
    /// Çeşitli API istemcileri tarafından paylaşılan yardımcı sınıf.
    /// </summary>
    public static class ServerErrorText
    {
        private const int MaxLoggedBodyLength = 500;

        static ServerErrorText()
        {
            try
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            }
            catch
            {
                // zaten kayıtlıysa yoksay
            }
        }

        /// <summary>
        /// HTTP hatalarını hangi endpoint (dosya/döküm) olursa olsun aynı şekilde
        /// kullanıcı dostu tek bir mesaja çevirir. Gövde JSON ise sunucunun
        /// "message" alanı işlenip kullanıcıya gösterilir.
        /// </summary>
        public static string FromHttpFailure(HttpStatusCode statusCode, string? body)
        {
            LogRaw($"HTTP {(int)statusCode}", body);

            var serverMessage = TryGetJsonString(body, "message");
            if (!string.IsNullOrWhiteSpace(serverMessage))
                return RepairMojibake(serverMessage);

            return (int)statusCode switch
            {
                401 or 403 => "Oturumunuz geçersiz veya süresi dolmuş. Lütfen çıkış yapıp tekrar giriş yapın.",
                404 => "Sunucudaki hizmet bulunamadı. Lütfen uygulamayı güncelleyin veya destek ile iletişime geçin.",
                408 or 504 => "Sunucu zamanında yanıt vermedi. Lütfen biraz sonra tekrar deneyin.",
                413 => "Dosya sunucunun kabul ettiği boyutu aşıyor.",
                429 => "Sunucu şu anda yoğun. Lütfen kısa bir süre sonra tekrar deneyin.",
                var code when code >= 500 => $"Sunucu geçici olarak hizmet veremiyor (HTTP {(int)statusCode}). Lütfen biraz sonra tekrar deneyin.",
                _ => $"Sunucu isteği kabul etmedi (HTTP {(int)statusCode}).",
            };
        }

        /// <summary>
        /// Sunucu gövdesini JSON olarak ayrıştırır; HTML/boş gövde gelirse
        /// düzgün Türkçe mesajla yeni bir hata fırlatır (ham ayrıştırıcı hatası
        /// kullanıcıya asla gösterilmez).
        /// </summary>
        public static JObject ParseJsonOrThrow(string body)
        {
            try
            {
                return JObject.Parse(body ?? string.Empty);
            }
            catch (Exception)
            {
                LogRaw("Geçersiz JSON", body);
                throw new InvalidServerResponseException("Sunucudan beklenmeyen bir yanıt alındı. Lütfen biraz sonra tekrar deneyin.");
            }
        }

        /// <summary>
        /// Sunucunun ham teknik hata metinlerini ("PROHIBITED_CONTENT",
        /// "provider_malformed_response" gibi) kullanıcıya asla ham göstermez;
        /// bilinen kodlar için anlaşılır Türkçe mesajla değiştirir.
        /// </summary>
        public static string ForFailedJob(string? code, string? serverError)
        {
            code ??= string.Empty;
            var errorText = RepairMojibake(serverError ?? string.Empty);

            if (IsContentBlocked(code, errorText))
                return "Bu kayıt, yapay zekâ döküm motorunun otomatik içerik filtresine takıldığı için işlenemedi. Hesabınızdan kredi düşülmedi. Bu tür kayıtlar için alternatif bir çözüm üzerinde çalışıyoruz; acil ihtiyacınız varsa web sitesindeki Destek Talepleri üzerinden bize ulaşabilirsiniz.";

            if (code.Equals("provider_malformed_response", StringComparison.OrdinalIgnoreCase)
                || errorText.IndexOf("MALFORMED_RESPONSE", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Döküm hizmeti bu kayıt için geçerli bir çıktı üretemedi. Kaydı daha kısa parçalara bölerek tekrar deneyin.";

            // Sağlayıcı kaynaklı bu kodlarda sunucunun mesajı varsa doğrudan gösterilir.
            if ((code.Equals("provider_balance_depleted", StringComparison.OrdinalIgnoreCase)
                 || code.Equals("provider_rate_limited", StringComparison.OrdinalIgnoreCase)
                 || code.Equals("provider_api_key_invalid", StringComparison.OrdinalIgnoreCase))
                && !string.IsNullOrWhiteSpace(errorText))
                return errorText;

            return "Döküm işlemi sunucuda başarısız oldu. Lütfen tekrar deneyin; sorun devam ederse destek ile iletişime geçin.";
        }

        private static bool IsContentBlocked(string code, string error)
        {
            if (code.Equals("content_blocked", StringComparison.OrdinalIgnoreCase)
                || code.Equals("provider_content_blocked", StringComparison.OrdinalIgnoreCase))
                return true;

            foreach (var marker in new[] { "PROHIBITED_CONTENT", "blockReason", "SAFETY", "BLOCKLIST" })
            {
                if (error.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Çift kez kodlanmış UTF-8 ("Ã¼" gibi) dizilerini onarır; geçersiz veya
        /// zaten doğru metinleri olduğu gibi bırakır.
        /// </summary>
        public static string? RepairMojibake(string? text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            if (text.IndexOf('Ã') < 0 && text.IndexOf('Ä') < 0 && text.IndexOf('Å') < 0)
                return text;

            try
            {
                var bytes = Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetBytes(text);
                return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
            }
            catch
            {
                return text;
            }
        }

        private static string? TryGetJsonString(string? body, string key)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                return JObject.Parse(body)[key]?.Value<string>();
            }
            catch
            {
                return null;
            }
        }

        private static void LogRaw(string context, string? body)
        {
            var text = body ?? string.Empty;
            if (text.Length > MaxLoggedBodyLength)
                text = text[..MaxLoggedBodyLength] + "...";
            Console.WriteLine($"[Sunucu yanıtı] {context}: {text}");
        }
    }

    /// <summary>Sunucu yanıtı beklenen JSON yapısında değilse fırlatılır; Message doğrudan kullanıcıya gösterilebilir.</summary>
    public sealed class InvalidServerResponseException : Exception
    {
        public InvalidServerResponseException(string message) : base(message) { }
    }
}
