using com.loqate;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace valsaDex
/// <summary>
/// Store for most most processing options that could possibly be required by any server applications
/// </summary>
{
    /// <summary>
    /// Every option that has a setter below is sent to the server only through SetOptions. String
    /// and int options use a sentinel, and enum options use UseDefault, to mean "not supplied, use
    /// the configured default". The namespace is part of the wire contract, so changing it breaks
    /// existing clients.
    /// </summary>
    [DataContract(Namespace = "http://www.ixvonix.example/matchit_api/webservices/")]
    public class ProcessOptions
    {
        /// <summary>
        /// Format this address per this formatting file. I.E. Format_AA.atc
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string FIS2AddressLineFormatConfig { get; set; }

        /// <summary>
        /// Delimiter to use when joining address lines together to form 'Address' field
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string AddressLineSeparator { get; set; }

        /// <summary>
        /// Comma-delimited list of view fields to exclude from valid casing during output
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string CasingIgnoreFields { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string CertifiedCountryList { get; set; }

        /// <summary>
        /// Confidence level to use in contextual analysis entity recognition function. Received range is 1..10, default is 10.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int ConfidenceThreshold { get; set; }

        /// <summary>
        /// Allow some results from prior queries to be cached. Can affect performance of batches
        /// with lots of copies of the same query.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int ContextResultCacheSize { get; set; }

        /// <summary>
        /// Allow the type of some of the context model phrases to be cached. Can affect performance of
        /// batches with lots of copies of the same query.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int ContextCountryCacheSize { get; set; }

        /// <summary>
        /// Comma-delimited list of fields in OtherCountryRef that should be verified as country names
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string CountryFields { get; set; }

        /// <summary>
        /// Additional node names to include in the search, as a comma-delimited list
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string CustomFields { get; set; }

        /// <summary>
        /// Confidence, within the range 0..10, to apply to matches on the additional node(s) defined by CustomFields.
        /// Default is 0
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int CustomFieldConfidence { get; set; }

        /// <summary>
        /// File folder where the databases specified by ReferenceDataset are to be found.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string DataDirectory { get; set; }

        /// <summary>
        /// Default country to use if none can be found in a record
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string DefaultCountry { get; set; }

        /// <summary>
        /// Weight to apply to proximity matching on field names. 0 = no proximity, 1 = high proximity
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int FieldNameWeight { get; set; }

        /// <summary>
        /// Always use this country to interpret the address
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string ForceCountry { get; set; }       

        /// <summary>
        /// Comma-delimited list of countries to geocode by address number.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string GeocodeCountryList { get; set; }

        /// <summary>
        /// Only output addresses matching reference data
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool IgnoreUnmatched { get; set; }

        /// <summary>
        /// File name of log of input records read by the application
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string LogFileName { get; set; }

        /// <summary>
        /// Reject matches with ('what you typed - what reference data says') higher than this value
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int MatchScoreAbsoluteThreshold { get; set; }

        /// <summary>
        /// Reject matches with ('what you typed - what reference data says') higher than this percentage
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int MatchScoreThresholdFactor { get; set; }

        /// <summary>
        /// Maximum number of results to return per input address
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int MaxResults { get; set; }

        /// <summary>
        /// Minimum number of letters in a name to match units to buildings
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int MinimumMatchscore { get; set; }

        /// <summary>
        /// Minimum number of characters required to identify a postcode
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int MinimumPostcode { get; set; }

        /// <summary>
        /// Reject results where the verification level (AddressLevel) is lower
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int MinimumVerificationLevel { get; set; }

        /// <summary>
        /// Allow cache of queries. Can affect performance of batches with many repetitions
        /// of the same address
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int QueryResultCacheSize { get; set; }

        /// <summary>
        /// Allow caching of reference databases
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int ReferenceDatasetCacheSize { get; set; }

        /// <summary>
        /// Allow cache of pages from reference databases
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int ReferencePageCacheSize { get; set; }

        /// <summary>
        /// Comma-delimited list of view field names not to include in the output
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string SuppressAdditionFields { get; set; }

        /// <summary>
        /// Comma separated list of view fields not to include in Addr1..8
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string SuppressAddressFields { get; set; }

        /// <summary>
        /// Comma separated list of view fields not to include in the output record
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string SuppressFields { get; set; }

        /// <summary>
        /// Comma separated list of view fields to always preserve 'as is'
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string TransliterationIgnoreFields { get; set; }

        /// <summary>
        /// Output version number
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool ToolInfo { get; set; }

        /// <summary>
        /// Include data from the server's custom lexicons
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool UseCustomLexicons { get; set; }

        /// <summary>
        /// Apply symbolic transliteration where necessary
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool UseSymbolicTransliteration { get; set; }

        /// <summary>
        /// Comma-delimited list of countries to be verified by major functions
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string VerifyCountryList { get; set; }

        /// <summary>
        /// Logs input data fields to log file
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool LogInput { get; set; }

        /// <summary>
        /// Logs output data fields to log file
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool LogOutput { get; set; }

        /// <summary>
        /// Format of address string
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool OutputAddressFormat { get; set; }

        /// <summary>
        /// Fixes output casing (used instead of the CASING_SETTING_ITEM value in design)
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public ProcessOptions.CasingOptions OutputCasing { get; set; }

        /// <summary>
        /// Name of the output script to produce (only used in design)
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string OutputScript { get; set; }

        /// <summary>
        /// this options is used only in in SetOptions functions for splitting COL_ADDRESSLINES fields
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public ProcessOptions.RangeDecoposeOptions RangeDecompose { get; set; }

        /// <summary>
        /// Delegate type for defining behaviour to set server option
        /// </summary>
        /// <param name="server"></param>
        /// <param name="processOptions"></param>
        /// <param name="optionName"></param>
        /// <param name="defaultValue"></param>
        public delegate void SetOptionFn(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue);

        /// <summary>
        /// Sets the options on a server.
        /// </summary>
        /// <param name="server"></param>
        /// <param name="defaultOptions"></param>
        public void SetOptions(lqtServer server, Dictionary<string, string> defaultOptions)
        {
            // Dictionary enumeration order is unspecified, so options may reach the server in any
            // order. No setter may depend on another option having been set first.
            foreach (string optionName in Options.Keys)
            {
                // The key is used twice: to find the setter, and as the option name given to
                // server.setOption. It must therefore match the server's option name exactly.
                // defaultOptions needs an entry for every key, including the boolean ones whose
                // setters ignore it, or the indexer throws KeyNotFoundException and the remaining
                // options are not set.
                Options[optionName](server, this, optionName, defaultOptions[optionName]);
            }
        }

        /// <summary>
        /// Dictionary of fns to set server options of various types
        /// </summary>
        public static Dictionary<string, SetOptionFn> Options = new Dictionary<string, SetOptionFn>
        {
            {"AddressLineSeparator", new SetOptionFn(SetAddressLineSeparator)},
            {"CasingIgnoreFields", new SetOptionFn(SetCasingIgnoreFields)},
            {"CertifiedCountryList", new SetOptionFn(SetCertifiedCountryList)},
            {"CountryFields", new SetOptionFn(SetCountryFields)},
            {"CustomFields", new SetOptionFn(SetCustomFields)},
            {"DataDirectory", new SetOptionFn(SetDataDirectory)},
            {"DefaultCountry", new SetOptionFn(SetDefaultCountry)},
            {"ForceCountry", new SetOptionFn(SetForceCountry)},
            {"GeocodeCountryList", new SetOptionFn(SetGeocodeCountryList)},
            {"LogFileName", new SetOptionFn(SetLogFileName)},
            {"OutputScript", new SetOptionFn(SetOutputScript)},
            {"SuppressAdditionFields", new SetOptionFn(SetSuppressAdditionFields)},
            {"SuppressAddressFields", new SetOptionFn(SetSuppressAddressFields)},
            {"SuppressFields", new SetOptionFn(SetSuppressFields)},
            {"TransliterationIgnoreFields", new SetOptionFn(SetTransliterationIgnoreFields)},
            {"VerifyCountryList", new SetOptionFn(SetVerifyCountryList)},
            {"LogInput", new SetOptionFn(SetLogInput)},
            {"LogOutput", new SetOptionFn(SetLogOutput)},
            {"ConfidenceThreshold", new SetOptionFn(SetConfidenceThreshold)},
            {"ContextResultCacheSize", new SetOptionFn(SetContextResultCacheSize)},
            {"ContextCountryCacheSize", new SetOptionFn(SetContextCountryCacheSize)},
            {"CustomFieldConfidence", new SetOptionFn(SetCustomFieldConfidence)},
            {"FieldNameWeight", new SetOptionFn(SetFieldNameWeight)},
            {"MatchScoreAbsoluteThreshold", new SetOptionFn(SetMatchScoreAbsoluteThreshold)},
            {"MatchScoreThresholdFactor", new SetOptionFn(SetMatchScoreThresholdFactor)},
            {"MaxResults", new SetOptionFn(SetMaxResults)},
            {"MinimumMatchscore", new SetOptionFn(SetMinimumMatchscore)},
            {"MinimumPostcode", new SetOptionFn(SetMinimumPostcode)},
            {"MinimumVerificationLevel", new SetOptionFn(SetMinimumVerificationLevel)},
            {"QueryResultCacheSize", new SetOptionFn(SetQueryResultCacheSize)},
            {"ReferenceDatasetCacheSize", new SetOptionFn(SetReferenceDatasetCacheSize)},
            {"ReferencePageCacheSize", new SetOptionFn(SetReferencePageCacheSize)},
            {"IgnoreUnmatched", new SetOptionFn(SetIgnoreUnmatched)},
            {"OutputAddressFormat", new SetOptionFn(SetOutputAddressFormat)},
            {"ToolInfo", new SetOptionFn(SetToolInfo)},
            {"UseCustomLexicons", new SetOptionFn(SetUseCustomLexicons)},
            {"UseSymbolicTransliteration", new SetOptionFn(SetUseSymbolicTransliteration)},
            {"OutputCasing", new SetOptionFn(SetOutputCasing)},
            {"RangeDecompose", new SetOptionFn(SetRangeDecompose)}
        };

        /// <summary>
        /// Useful to define a dedicated not-in-use value of a string option, i.e. only
        /// Configuration is an interested party
        /// </summary>
        private static string DEFAULT_STRING_VAL = "DEFAULT_STRING_VAL";

        /// <summary>
        /// Useful to define a dedicated not-in-use value of an integer option, i.e. only
        /// Configuration is an interested party
        /// </summary>
        private static int DEFAULT_INT_VAL = -1;

        /// <summary>
        /// All string setters follow this pattern: the member's own value wins unless it still
        /// holds DEFAULT_STRING_VAL. In that case the caller's default for this option name is sent
        /// instead.
        /// </summary>
        public static void SetAddressLineSeparator(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            // For example, a separator of ", " is sent as ", ". A member left at the sentinel
            // sends defaultValue. A client that literally sends the text "DEFAULT_STRING_VAL" also
            // gets the default.
            string result = (processOptions.AddressLineSeparator != DEFAULT_STRING_VAL) ? processOptions.AddressLineSeparator : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetCasingIgnoreFields(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.CasingIgnoreFields != DEFAULT_STRING_VAL) ? processOptions.CasingIgnoreFields : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetCertifiedCountryList(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.CertifiedCountryList != DEFAULT_STRING_VAL) ? processOptions.CertifiedCountryList : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetCountryFields(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.CountryFields != DEFAULT_STRING_VAL) ? processOptions.CountryFields : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetCustomFields(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.CustomFields != DEFAULT_STRING_VAL) ? processOptions.CustomFields : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetDataDirectory(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.DataDirectory != DEFAULT_STRING_VAL) ? processOptions.DataDirectory : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetDefaultCountry(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.DefaultCountry != DEFAULT_STRING_VAL) ? processOptions.DefaultCountry : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetForceCountry(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.ForceCountry != DEFAULT_STRING_VAL) ? processOptions.ForceCountry : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetGeocodeCountryList(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.GeocodeCountryList != DEFAULT_STRING_VAL) ? processOptions.GeocodeCountryList : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetLogFileName(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.LogFileName != DEFAULT_STRING_VAL) ? processOptions.LogFileName : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetOutputScript(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.OutputScript != DEFAULT_STRING_VAL) ? processOptions.OutputScript : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetSuppressAdditionFields(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.SuppressAdditionFields != DEFAULT_STRING_VAL) ? processOptions.SuppressAdditionFields : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetSuppressAddressFields(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.SuppressAddressFields != DEFAULT_STRING_VAL) ? processOptions.SuppressAddressFields : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetSuppressFields(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.SuppressFields != DEFAULT_STRING_VAL) ? processOptions.SuppressFields : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetTransliterationIgnoreFields(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.TransliterationIgnoreFields != DEFAULT_STRING_VAL) ? processOptions.TransliterationIgnoreFields : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetVerifyCountryList(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.VerifyCountryList != DEFAULT_STRING_VAL) ? processOptions.VerifyCountryList : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        /// <summary>
        /// All int setters follow this pattern with DEFAULT_INT_VAL (-1) as the sentinel, so a
        /// client can never ask for -1 itself.
        /// </summary>
        public static void SetConfidenceThreshold(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            // No range check is made here: 7 is sent as "7", 25 is sent as "25", and only -1 falls
            // back to defaultValue.
            string result = (processOptions.ConfidenceThreshold != DEFAULT_INT_VAL) ? processOptions.ConfidenceThreshold.ToString() : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetContextResultCacheSize(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.ContextResultCacheSize != DEFAULT_INT_VAL) ? processOptions.ContextResultCacheSize.ToString() : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetContextCountryCacheSize(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.ContextCountryCacheSize != DEFAULT_INT_VAL) ? processOptions.ContextCountryCacheSize.ToString() : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetCustomFieldConfidence(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.CustomFieldConfidence != DEFAULT_INT_VAL) ? processOptions.CustomFieldConfidence.ToString() : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetFieldNameWeight(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.FieldNameWeight != DEFAULT_INT_VAL) ? processOptions.FieldNameWeight.ToString() : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetMatchScoreAbsoluteThreshold(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.MatchScoreAbsoluteThreshold != DEFAULT_INT_VAL) ? processOptions.MatchScoreAbsoluteThreshold.ToString() : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetMatchScoreThresholdFactor(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.MatchScoreThresholdFactor != DEFAULT_INT_VAL) ? processOptions.MatchScoreThresholdFactor.ToString() : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetMaxResults(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.MaxResults != DEFAULT_INT_VAL) ? processOptions.MaxResults.ToString() : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetMinimumMatchscore(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.MinimumMatchscore != DEFAULT_INT_VAL) ? processOptions.MinimumMatchscore.ToString() : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetMinimumPostcode(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.MinimumPostcode != DEFAULT_INT_VAL) ? processOptions.MinimumPostcode.ToString() : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetMinimumVerificationLevel(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.MinimumVerificationLevel != DEFAULT_INT_VAL) ? processOptions.MinimumVerificationLevel.ToString() : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetQueryResultCacheSize(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.QueryResultCacheSize != DEFAULT_INT_VAL) ? processOptions.QueryResultCacheSize.ToString() : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetReferenceDatasetCacheSize(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.ReferenceDatasetCacheSize != DEFAULT_INT_VAL) ? processOptions.ReferenceDatasetCacheSize.ToString() : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetReferencePageCacheSize(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.ReferencePageCacheSize != DEFAULT_INT_VAL) ? processOptions.ReferencePageCacheSize.ToString() : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        /// <summary>
        /// Boolean options have no sentinel, so defaultValue is never used. A member that was
        /// absent from the message was set to false in SetDefaults and is sent as "No".
        /// </summary>
        public static void SetIgnoreUnmatched(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            // The server receives exactly "Yes" or "No", never "True" or "False".
            string result = processOptions.IgnoreUnmatched ? "Yes" : "No";
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetOutputAddressFormat(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = processOptions.OutputAddressFormat ? "Yes" : "No";
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetToolInfo(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = processOptions.ToolInfo ? "Yes" : "No";
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetUseCustomLexicons(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = processOptions.UseCustomLexicons ? "Yes" : "No";
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetUseSymbolicTransliteration(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = processOptions.UseSymbolicTransliteration ? "Yes" : "No";
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetLogInput(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = processOptions.LogInput ? "Yes" : "No";
            SetServerOptionValue(server, optionName, result);
        }

        public static void SetLogOutput(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = processOptions.LogOutput ? "Yes" : "No";
            SetServerOptionValue(server, optionName, result);
        }

        /// <summary>
        /// UseDefault is the sentinel for enum options. Any other member is sent by its member
        /// name, for example "Title", "Upper" or "Lower", so renaming a member changes the value
        /// the server receives.
        /// </summary>
        public static void SetOutputCasing(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.OutputCasing != CasingOptions.UseDefault) ? processOptions.OutputCasing.ToString() : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        /// <summary>
        /// Same rule as OutputCasing: "Match", "Range" or "Full" is sent, and UseDefault falls back
        /// to defaultValue.
        /// </summary>
        public static void SetRangeDecompose(lqtServer server, ProcessOptions processOptions, string optionName, string defaultValue)
        {
            string result = (processOptions.RangeDecompose != RangeDecoposeOptions.UseDefault) ? processOptions.RangeDecompose.ToString() : defaultValue;
            SetServerOptionValue(server, optionName, result);
        }

        /// <summary>
        /// DataContractSerializer does not run constructors or field initialisers, so this callback
        /// is the only place sentinels are set. It runs before any member is read, so members
        /// missing from the message keep their sentinel. An instance created with new skips this:
        /// its strings stay null and its ints stay 0, and the setters send those as they are
        /// instead of the defaults.
        /// </summary>
        [OnDeserializing()]
        void SetDefaults(StreamingContext sc)
        {
            // Adding an option takes four matching pieces: the property, an entry in Options, a
            // setter, and a line here if the option uses a sentinel.
            AddressLineSeparator = DEFAULT_STRING_VAL;
            CasingIgnoreFields = DEFAULT_STRING_VAL;
            CertifiedCountryList = DEFAULT_STRING_VAL;
            CountryFields = DEFAULT_STRING_VAL;
            CustomFields = DEFAULT_STRING_VAL;
            DataDirectory = DEFAULT_STRING_VAL;
            DefaultCountry = DEFAULT_STRING_VAL;
            ForceCountry = DEFAULT_STRING_VAL;
            GeocodeCountryList = DEFAULT_STRING_VAL;
            LogFileName = DEFAULT_STRING_VAL;
            OutputScript = DEFAULT_STRING_VAL;
            SuppressAdditionFields = DEFAULT_STRING_VAL;
            SuppressAddressFields = DEFAULT_STRING_VAL;
            SuppressFields = DEFAULT_STRING_VAL;
            TransliterationIgnoreFields = DEFAULT_STRING_VAL;
            VerifyCountryList = DEFAULT_STRING_VAL;
            // Members are marked EmitDefaultValue = false, so an int of 0 is left out when this
            // class is serialized. On deserialization that member then stays at -1, and the server
            // default is used instead of 0.
            ConfidenceThreshold = DEFAULT_INT_VAL;
            ContextResultCacheSize = DEFAULT_INT_VAL;
            ContextCountryCacheSize = DEFAULT_INT_VAL;
            CustomFieldConfidence = DEFAULT_INT_VAL;
            FieldNameWeight = DEFAULT_INT_VAL;
            MatchScoreAbsoluteThreshold = DEFAULT_INT_VAL;
            MatchScoreThresholdFactor = DEFAULT_INT_VAL;
            MaxResults = DEFAULT_INT_VAL;
            MinimumMatchscore = DEFAULT_INT_VAL;
            MinimumPostcode = DEFAULT_INT_VAL;
            MinimumVerificationLevel = DEFAULT_INT_VAL;
            QueryResultCacheSize = DEFAULT_INT_VAL;
            ReferenceDatasetCacheSize = DEFAULT_INT_VAL;
            ReferencePageCacheSize = DEFAULT_INT_VAL;
            // false is also the value an omitted boolean ends up with, so absent and false cannot
            // be told apart.
            IgnoreUnmatched = false;
            OutputAddressFormat = false;
            ToolInfo = false;
            UseCustomLexicons = false;
            UseSymbolicTransliteration = false;
            LogInput = false;
            LogOutput = false;
            // UseDefault is member 0, so an instance built with new already holds it, and both
            // enums behave the same with or without deserialization.
            OutputCasing = CasingOptions.UseDefault;
            RangeDecompose = RangeDecoposeOptions.UseDefault;
        }

        /// <summary>
        /// The only place option values reach the server. Every setter above funnels through here.
        /// </summary>
        private static void SetServerOptionValue(lqtServer server, string optionName, string optionValue)
        {
            server.setOption(optionName, optionValue);
        }

        [DataContract(Namespace = "http://www.ixvonix.example/matchit_api/webservices/")]
        public enum CasingOptions
        {
            [EnumMember]
            UseDefault,
            [EnumMember]
            Title,
            [EnumMember]
            Upper,
            [EnumMember]
            Lower
        }

        [DataContract(Namespace = "http://www.ixvonix.example/matchit_api/webservices/")]
        public enum RangeDecoposeOptions
        {
            /// <summary>
            /// UseDefault must stay the first member, with value 0, for the same reason as in
            /// CasingOptions.
            /// </summary>
            [EnumMember]
            UseDefault,
            [EnumMember]
            Match,
            [EnumMember]
            Range,
            [EnumMember]
            Full
        }
    }
}
