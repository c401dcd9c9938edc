using System;

namespace CytaNor.Services.Api;

/// <summary>
/// Uzak transkripsiyon işi başarısız durumuna geçtiğinde üretilir.
/// </summary>
public sealed class TranscriptionJobFailedException : Exception
{
    public TranscriptionJobFailedException(string message) : base(message) { }
}
