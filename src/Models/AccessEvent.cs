using System;

namespace Ixdalin.Ace.EventPublisher.Models
{
    /// <summary>
    /// Anonymized Access Event sent to Kafka topic later consumed by anomaly detection service
    /// </summary>
    /// <remarks>
    /// General Data Protection Regulation 2016/679 (GDPR) defines Personal Data as any information relating to an identified or identifiable natural person. 
    /// This class is a replacement for Ixdalin.Ace.Services.Framework.Events.AceEvent.
    /// </remarks>
    public class AccessEvent
    {
        /// <summary>
        /// GDPR compliant user defined event correlation Id.
        /// </summary>
        public string CorrelationId { get; set; }

        /// <summary>
        /// Event date.
        /// </summary>
        public DateTime EventDate { get; set; }

        /// <summary>
        /// Event Type Id.
        /// </summary>
        public string EventType { get; set; }

        /// <summary>
        /// Short event text.
        /// </summary>
        public string EventText { get; set; }

        /// <summary>
        /// Person Id.
        /// </summary>
        public string PersonId { get; set; }

        /// <summary>
        /// Person class Id.
        /// </summary>
        public string PersonClassId { get; set; }

        /// <summary>
        /// GDPR compliant Credential Id.
        /// </summary>
        public string CredentialId { get; set; }

        /// <summary>
        /// Access point Id.
        /// </summary>
        public string AccessPointId { get; set; }

        /// <summary>
        /// Source area Id.
        /// </summary>
        public string SourceAreaId { get; set; }

        /// <summary>
        /// Destination area Id.
        /// </summary>
        public string DestinationAreaId { get; set; }
    }
}
