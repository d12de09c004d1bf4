/*
 * Captures one request's inputs and first result as a log record, and turns that record into a
 * single tab-separated line and back. The request constructor reads the caller's IP address and
 * Windows user from the HTTP request. It then copies the named input fields from the address and
 * the named output fields from the first result item into two dictionaries keyed by upper-cased
 * field name. ToString writes time, IP, user, inputs and outputs as five tab-separated parts, each
 * dictionary as KEY:value pairs joined by ';'. The string constructor splits such a line back into
 * those five parts and rebuilds both dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;

namespace valsaDex.Logging
{
    public class LogItem
    {
        /// <summary>
        /// Keys are upper-cased field names, and Add throws on a repeated key, so two field names
        /// that differ only in case cannot both be logged.
        /// </summary>
        private Dictionary<string, string> m_inputs
            = new Dictionary<string, string>();

        private Dictionary<string, string> m_outputs
            = new Dictionary<string, string>();

        /// <summary>
        /// Set to local time and written with the current culture's default format, so
        /// Convert.ToDateTime reads it back as written only under the same culture.
        /// </summary>
        private DateTime m_logTime;

        private string m_ipAddress;

        private string m_windowsUserName;

        public DateTime LogTime
        {
            get { return m_logTime; }
        }

        public string IPAddress
        {
            get { return m_ipAddress; }
        }

        public string WindowsUserName
        {
            get { return m_windowsUserName; }
        }
 
        public Dictionary<string, string> Inputs
        {
            get { return m_inputs; }
        }

        public Dictionary<string, string> Outputs
        {
            get { return m_outputs; }
        }

        public LogItem
            (
                HttpRequest request,
                Address inputAddress,
                ProcessResult result,
                List<string> inputFields,
                List<string> outputFields
            )
        {
            Initialise(request, inputAddress, result, inputFields, outputFields);
        }

        public LogItem(string logItemString)
        {
            Initialise(logItemString);
        }

        public override string ToString()
        {
            // Example: inputs {A:1, B:2} and no outputs give "time\tip\tuser\tA:1;B:2\t". That is
            // still five parts, because the empty output part keeps its leading tab.
            return string.Format(
                                    "{0}\t{1}\t{2}\t{3}\t{4}", 
                                    this.m_logTime.ToString(),
                                    this.m_ipAddress,
                                    this.m_windowsUserName,
                                    this.InputsToString(),
                                    this.OutputsToString()
                                                                
                                );
        }

        private void Initialise
            (
                HttpRequest request,
                Address inputAddress,
                ProcessResult result,
                List<string> inputFields,
                List<string> outputFields
            )
        {
            this.m_logTime = DateTime.Now;

            this.m_ipAddress = request.UserHostAddress;
            // Windows account name of the identity the request was authenticated as.
            this.m_windowsUserName = request.LogonUserIdentity.Name;

            // Construct the inputs data.
            foreach (string field in inputFields)
            {
                // The key is stored upper-cased, while the name exactly as given is passed to
                // GetFieldValue.
                this.m_inputs.Add(
                                    field.ToUpper(),
                                    inputAddress.GetFieldValue(field)
                                 );
            }

            // Construct the results data.
            if(result.ResultItems.Count > 0)
            {
                // With no result items the outputs stay empty. When there are several items, only
                // the first is logged.
                foreach (string field in outputFields)
                {
                    this.m_outputs.Add(
                                        field.ToUpper(),
                                        result.ResultItems[0].GetFieldValue(field)
                                    );
                }
            }
        }
        
        private void Initialise(string logItemString)
        {
            try
            {
                // A valid line has exactly four tabs. A tab inside any value changes the count,
                // and the line is rejected.
                string[] itemFields = logItemString.Split('\t');

                if (itemFields.Length != 5)
                {
                    throw new System.Exception(
                            "Invalid Log Item string format.");
                }

                // Any failure here or in the two parsers below reaches the catch and is rethrown
                // with the prefixed message.
                m_logTime = Convert.ToDateTime(itemFields[0]);
                m_ipAddress = itemFields[1];
                m_windowsUserName = itemFields[2];
                this.InputsFromString(itemFields[3]);
                this.OutputsFromString(itemFields[4]);
            }
            catch (System.Exception ex)
            {
                // The rethrown exception is a plain Exception that carries only the inner message
                // text, not the inner exception itself.
                throw new System.Exception(
                        string.Format(
                            "An error occurred initialising the log item - {0}",
                            ex.Message
                        )
                    );
            }
        }

        private string InputsToString()
        {
            StringBuilder builder = new StringBuilder();

            // Tracks the first pair so that ';' is written only between pairs, never before the
            // first pair or after the last.
            bool firstElement = true;

            // Write out field inputs.
            foreach (string key in m_inputs.Keys)
            {
                if (!firstElement)
                {
                    builder.Append(';');
                }
                else
                {
                    firstElement = false;
                }

                builder.AppendFormat(
                           "{0}:{1}",
                           key.ToUpper(),
                           m_inputs[key]
                       );
            }
            
            return builder.ToString();
        }

        private string OutputsToString()
        {
            StringBuilder builder = new StringBuilder();

            bool firstElement = true;

            // Write out fields.
            foreach (string key in m_outputs.Keys)
            {
                if (!firstElement)
                {
                    builder.Append(';');
                }
                else
                {
                    firstElement = false;
                }

                builder.AppendFormat(
                           "{0}:{1}",
                           key.ToUpper(),
                           m_outputs[key]
                       );
            }

            return builder.ToString();
        }

        private void InputsFromString(string inputsStr)
        {
            // Splitting an empty string yields one empty segment, which the check below skips. An
            // empty inputs part therefore leaves the dictionary empty.
            string[] attributes = inputsStr.Split(';');

            foreach (string attribString in attributes)
            {
                if (!string.IsNullOrEmpty(attribString))
                {
                    // Split the attribs into the name / value pairs.
                    string[] attribNameValuePair
                        = attribString.Split(':');

                    // The key is trimmed and upper-cased, and the value is the second
                    // ':'-separated piece. A segment without a colon has no such piece, and its
                    // exception is rewrapped by Initialise.
                    if (!string.IsNullOrEmpty(attribNameValuePair[0]))
                    {
                        // Add the "attrib_name / attrib_value"
                        // pair to the list.
                        m_inputs.Add(
                                        attribNameValuePair[0].ToUpper().Trim(),
                                        attribNameValuePair[1]
                                    );
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors InputsFromString, filling the output dictionary with the same key, value and
        /// empty-segment rules.
        /// </summary>
        private void OutputsFromString(string outputsStr)
        {
            string[] attributes = outputsStr.Split(';');

            foreach (string attribString in attributes)
            {
                if (!string.IsNullOrEmpty(attribString))
                {
                    // Split the attribs into the name / value pairs.
                    string[] attribNameValuePair
                        = attribString.Split(':');

                    if (!string.IsNullOrEmpty(attribNameValuePair[0]))
                    {
                        // Add the "attrib_name / attrib_value"
                        // pair to the list.
                        m_outputs.Add(
                                        attribNameValuePair[0].ToUpper().Trim(),
                                        attribNameValuePair[1]
                                    );
                    }
                }
            }
        }
    }
}
