/*
 * Entity for one log record, which the repositories store as a row or as a JSON entry. The
 * parameterless constructor serves EF Core and JSON reading. The other constructor builds a new
 * record from an IMessageDetails, stamps it with the UTC time, and wraps the text with machine and
 * session details in a JSON message.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;
using Melrinix.Logger.Services;
using Melrinix.Logger.Utilities;
using Newtonsoft.Json;

namespace Melrinix.Logger.Models
{
    public class GLog : IGLog
    {
        public long Id { get; set; }

        [Required]
        public DateTimeOffset HappenedAt { get; set; }

        [Required]
        public Enums.LogLevel Level { get; set; }

        [Required]
        [MinLength(1)]
        public string Descriminator { get; set; } = string.Empty;

        [Required]
        [MinLength(1)]
        public string Source { get; set; } = string.Empty;

        [Required]
        [MinLength(8)]
        public string Message { get; set; }= string.Empty;

        public GLog()
        {
        }

        public GLog(Enums.LogLevel level, string message, IMessageDetails messageDetails)
        {
            Descriminator = messageDetails.GetDescriminator();
            // Source joins the source and the version with a bar; for example, "App" and "2.1"
            // give "App|2.1".
            Source = messageDetails.GetSource() +"|"+messageDetails.GetVersion();

            // This is the time the object is created, not the time of the later write, which runs
            // in the background.
            HappenedAt = DateTimeOffset.UtcNow;
            Level = level;

            var messageDto = new MessageDto
            {
                CompanyName = messageDetails.GetCompanyName(),
                IsMain = messageDetails.GetIsMain(),
                LoggedUser = messageDetails.GetLoggedUser(),
                MachineName= Environment.MachineName,
                Version= messageDetails.GetVersion(),
                BusinessId=messageDetails.GetBusinessId(),
                Message = message
            };

            // Message holds the JSON of the whole MessageDto, so a reader must parse it to get the
            // original text back.
            Message = JsonConvert.SerializeObject(messageDto);
        }

        /// <summary>
        /// Shape serialized into Message; MachineName is the name of the local machine when the
        /// record is created.
        /// </summary>
        public class MessageDto
        {
            public string Version { get; set; }
            public string CompanyName { get; set; }
            public string MachineName { get; set; }
            public bool IsMain { get; set; }
            public string LoggedUser { get; set; }
            public string Message { get; set; }
            public string BusinessId { get; set; }
        }
    }
}
