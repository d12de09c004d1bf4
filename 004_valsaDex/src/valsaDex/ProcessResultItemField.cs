using System;
using System.Runtime.Serialization;
using lanvaTro2Service;

namespace valsaDex
{
    /// <summary>
    /// Item information for individual fields
    /// </summary>
    [DataContract(Namespace = "http://www.vendor.example/matchit_api/webservices/")]
    public class ProcessResultItemField
    {
        /// <summary>
        /// Enumuration for FieldStatus, all values should be in line with the Loqate engine, but all must be set as DataMember
        /// </summary>
        [DataContract]
        public enum FieldStatus
        {
            [EnumMember]
            fsAdded,
            [EnumMember]
            fsEmpty,
            [EnumMember]
            fsIdentifiedAlias,
            [EnumMember]
            fsIdentifiedContext,
            [EnumMember]
            fsIdentifiedNoChange,
            [EnumMember]
            fsNotApplicable,
            [EnumMember]
            fsUnrecognized,
            [EnumMember]
            fsVerifiedAliasChange,
            [EnumMember]
            fsVerifiedLargeChange,
            [EnumMember]
            fsVerifiedNoChange,
            [EnumMember]
            fsVerifiedSmallChange,
        }

        /// <summary>
        /// Default instance constructor
        /// </summary>
        public ProcessResultItemField()
        {
            // Every field starts from a known value (empty strings, zero confidence and score,
            // fsNotApplicable), so a new instance never serialises null strings.
            Initialise(null);
        }

        /// <summary>
        /// Copy instance constructor
        /// </summary>
        /// <param name="prif"></param>
        public ProcessResultItemField(ProcessResultItemField prif)
        {
            // Copies the source field by field; passing null gives the same defaults as the
            // parameterless constructor.
            Initialise(prif);
        }

        /// <summary>
        /// Instance constructor assigning from an item in a result set
        /// </summary>
        /// <param name="res"></param>
        /// <param name="recordIndex"></param>
        /// <param name="fieldIndex"></param>
        public ProcessResultItemField(com.loqate.lqtProcessResult res, uint recordIndex, uint fieldIndex)
        {
            // Defaults are set first so that, if the status cannot be parsed, Status stays
            // fsNotApplicable rather than the enum's first member.
            Initialise(null);
            AssignResultItem(res, recordIndex, fieldIndex);
        }

        /// <summary>
        /// Gets or sets the name of the field
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the value of the field
        /// </summary>
        [DataMember]
        public string Value { get; set; }

        /// <summary>
        /// Gets or sets the confidence level of the field
        /// </summary>
        [DataMember]
        public int Confidence { get; set; }

        /// <summary>
        /// Gets or sets extra information associated with the field if available
        /// </summary>
        [DataMember]
        public string Info { get; set; }

        /// <summary>
        /// Gets or sets the match score if within a matched result
        /// </summary>
        [DataMember]
        public float MatchScore { get; set; }

        /// <summary>
        /// Gets or sets the status of the field
        /// </summary>
        [DataMember]
        public FieldStatus Status { get; set; }

        /// <summary>
        /// Initialising any default values, either string for empty, 0 for `no confidence` or not applicable status
        /// </summary>
        /// <param name="prif"></param>
        private void Initialise(ProcessResultItemField prif)
        {
            Name = prif == null ? string.Empty : prif.Name;
            Value = prif == null ? string.Empty : prif.Value;
            Confidence = prif == null ? 0 : prif.Confidence;
            Info = prif == null ? string.Empty : prif.Info;
            MatchScore = prif == null ? 0 : prif.MatchScore;
            Status = prif == null ? FieldStatus.fsNotApplicable : prif.Status;
        }

        /// <summary>
        /// Assigning values for individual result item
        /// </summary>
        /// <param name="res"></param>
        /// <param name="recordIndex"></param>
        /// <param name="fieldIndex"></param>
        private void AssignResultItem(com.loqate.lqtProcessResult res, uint recordIndex, uint fieldIndex)
        {
            Name = res.getFieldName(recordIndex, fieldIndex);
            Value = res.getField(recordIndex, fieldIndex);
            // Confidence, info and match score are looked up by the field name read above, not by
            // field index, so Name must be assigned before these calls.
            Confidence = res.getFieldConfidence(recordIndex, Name);
            Info = res.getFieldInfo(recordIndex, Name);
            MatchScore = res.getFieldMatchscore(recordIndex, Name);

            try
            {
                // The engine's status is matched to FieldStatus by name, ignoring case, so the
                // enum member names must keep matching the engine's status names; reordering or
                // renumbering the members does not affect parsing.
                Status = (FieldStatus)(Enum.Parse(typeof(FieldStatus), res.getFieldStatus(recordIndex, Name).ToString(), true));
            }
            catch
            {
                // A status that fails to parse is logged and skipped rather than failing the whole
                // result; the field keeps its default status.
                Utils.DebugLog(string.Format("Unable to parse '{0}' as type 'FieldStatus'", res.getFieldStatus(recordIndex, Name).ToString()));
            }
        }
    }
}
