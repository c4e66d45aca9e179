/*
 * Properties of one log record that the repositories store, read back and upload as JSON.
 */
using Melrinix.Logger.Utilities;
using System;

namespace Melrinix.Logger.Models
{
    public interface IGLog
    {
        long Id { get; set; }
        string Descriminator { get; set; }
        string Source { get; set; }
        DateTimeOffset HappenedAt { get; set; }
        Enums.LogLevel Level { get; set; }
        string Message { get; set; }
    }
}
