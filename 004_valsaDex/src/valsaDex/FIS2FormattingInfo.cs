using System;
using System.Runtime.Serialization;

namespace valsaDex
{
    /// <summary>
    /// How the service's own address-line formatting treated one result item: the configuration
    /// and country settings used, whether custom formatting was applied, and why not if it wasn't.
    /// </summary>
    [DataContract(Namespace = "http://www.ixvonix.example/matchit_api/webservices/")]
    public class FIS2FormattingInfo
    {
        public FIS2FormattingInfo()
        {
            Initialise(null);
        }

        /// <summary>
        /// Copy instance constructor
        /// </summary>
        public FIS2FormattingInfo(FIS2FormattingInfo info)
        {
            Initialise(info);
        }

        [DataMember]
        public string FormattingConfigurationName { get; set; }

        [DataMember]
        public string FormattingCountryName { get; set; }

        [DataMember]
        public string FormattingInfoMessage { get; set; }

        [DataMember]
        public bool CustomFormattingUsed { get; set; }

        private void Initialise(FIS2FormattingInfo info)
        {
            FormattingConfigurationName = info == null ? string.Empty : info.FormattingConfigurationName;
            FormattingCountryName = info == null ? string.Empty : info.FormattingCountryName;
            FormattingInfoMessage = info == null ? string.Empty : info.FormattingInfoMessage;
            CustomFormattingUsed = info == null ? false : info.CustomFormattingUsed;
        }
    }
}
