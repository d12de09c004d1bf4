using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Configuration;


namespace USAddressingWebService
{
    /// <summary>
    /// Parses a space-separated address into premise, predir, street and parity using word
    /// positions read from appSettings; all parsing happens in the constructor.
    /// </summary>
    public class Address
    {
        /// <summary>
        /// This is the address that will need to be verified.
        /// </summary>
        private string m_inputAddress;

        /// <summary>
        /// This is the address broken down into a string array.
        /// </summary>
        private string[] m_inputAddressArray;

        /// <summary>
        /// This is the PreDir that was found in the address.
        /// </summary>
        private string m_inputPredir;

        /// <summary>
        /// This is the Street name that was found in the address.
        /// </summary>
        private string m_inputStreet;

        /// <summary>
        /// This is the premise that was found in the address.
        /// </summary>
        private string m_inputPremise;

        /// <summary>
        /// This is either Even, Odd, or Both.
        /// </summary>
        private string m_premiseParity;

        /// <summary>
        /// This is if the word should be Upper Case or Title Case.
        /// </summary>
        private string m_outputCasing;

        /// <summary>
        /// This is the position that the PreDir was found in at.
        /// </summary>
        private int m_predirPos;

        /// <summary>
        /// This is the position that the Premise was found in at.
        /// </summary>
        private int m_premisePos;

        /// <summary>
        /// This is the position that the Street was found in at.
        /// </summary>
        private int m_streetPos;

        /// <summary>
        /// This keeps track if the street and the direction share the same position.
        /// </summary>
        private bool m_predirOrStreet;
        /// <summary>
        /// Length of the Address
        /// </summary>
        private int m_addressLength; 

        /// <summary>
        ///  Gets or sets the m_AddressLength.  
        /// </summary>
        public int AddressLength
        {
            get { return m_addressLength; }
            set { m_addressLength = value; }
        }

        /// <summary>
        ///  Gets or sets the m_predirOrStreet.  
        /// </summary>
        public bool PredirOrStreet
        {
            get { return m_predirOrStreet; }
            set { m_predirOrStreet = value; }
        }

        /// <summary>
        ///  Gets or sets the m_inputAddress.  
        /// </summary>
        public string InputAddress
        {
            get { return m_inputAddress; }
            set
            {
                m_inputAddress = value;
                // Setting the address re-splits it but does not rerun ParseRules, so the premise,
                // predir, street and parity still describe the previous address.
                SplitInputAddress();
            }
        }

        /// <summary>
        ///  Gets or sets the m_inputPredir.  
        /// </summary>
        public string InputPredir
        {
            get { return m_inputPredir; }
            set { m_inputPredir = value; }
        }

        /// <summary>
        ///  Gets or sets the m_inputStreet.  
        /// </summary>
        public string InputStreet
        {
            get { return m_inputStreet; }
            set { m_inputStreet = value; }
        }

        /// <summary>
        ///  Gets or sets the m_inputPremise.  
        /// </summary>
        public string InputPremise
        {
            get { return m_inputPremise; }
            set { m_inputPremise = value; }
        }

        /// <summary>
        ///  Gets or sets the m_premiseParity.  
        /// </summary>
        public string PremiseParity
        {
            get { return m_premiseParity; }
            set { m_premiseParity = value; }
        }

        /// <summary>
        ///  Gets or sets the m_outputCasing.  
        /// </summary>
        public string OutputCasing
        {
            get { return m_outputCasing; }
            set { m_outputCasing = value; }
        }

        /// <summary>
        /// Constructor creates blank instance
        /// </summary>
        public Address() : this(string.Empty) { }

        /// <summary>
        /// Constructor creates instance with input address provided
        /// </summary>
        /// <param name="input"></param>
        public Address(string input)
        {
            // A null input makes SplitInputAddress throw; an empty string splits into one empty
            // word.
            this.m_inputAddress = input;

            // Call SplitInputAddress
            this.SplitInputAddress();

            // Call the ParseRules
            ParseRules();
        }
        /// <summary>
        /// Determines how to parse the input address
        /// </summary>
        private void ParseRules()
        {
            #region Setup Parse Rules

            /***** Setup Parse Rules *****/
            // Get the exists from the web.config 
            string dirExists = ConfigurationManager.AppSettings["PreDirExists"];
            string streetExists = ConfigurationManager.AppSettings["StreetExists"];
            string premiseExists = ConfigurationManager.AppSettings["PremiseExists"];

            // Check if the PreDir exists
            if (!string.IsNullOrEmpty(dirExists))
            {
                try
                {
                    if (bool.Parse(dirExists))
                    {
                        // Set the predir pos
                        this.m_predirPos = int.Parse(ConfigurationManager.AppSettings["PreDirPosition"]);
                    }
                    else
                    {
                        // Set the predir pos over the inputAddressArray length to trick the direction.
                        // This way there will not be any value that can be returned but a blank direction.
                        this.m_predirPos = (this.m_inputAddressArray.Length + 1);
                        // Forcing "False" here keeps the later bool.Parse(dirExists) check from
                        // setting m_predirOrStreet when the predir is disabled.
                        dirExists = "False";
                    }
                }
                catch
                {
                    // An unparsable PreDirExists or PreDirPosition falls back to position 1 and is
                    // treated as disabled.
                    this.m_predirPos = 1;
                    dirExists = "False";
                    // ignore  
                }
            }
            else
            {
                this.m_predirPos = 1;
                dirExists = "False";
            }

            // Check if the Street exists
            if (!string.IsNullOrEmpty(streetExists))
            {
                try
                {
                    // When StreetExists parses as false, m_streetPos keeps its default of 0, which
                    // later skips the predir and makes the street the whole address.
                    if (bool.Parse(streetExists))
                    {
                        // Set the street pos
                        this.m_streetPos = int.Parse(ConfigurationManager.AppSettings["StreetPosition"]);

                        // Check the streetPos againts the predirPos
                        if (this.m_streetPos == this.m_predirPos && bool.Parse(dirExists))
                        {
                            // Set only when the predir is enabled and both settings name the same
                            // position; ParseInputStreet then decides where the street starts from
                            // the detected direction.
                            this.m_predirOrStreet = true;
                        }
                    }
                }
                catch
                {
                    // A position past the array end leaves the street empty, because the street
                    // loop never runs.
                    this.m_streetPos = (this.m_inputAddressArray.Length + 1);
                    // ignore
                }
            }
            else
            {
                this.m_streetPos = 2;
            }

            // Check if we have a premise ( i.e. a premise number ) otherwise it will be zero.
            if (!string.IsNullOrEmpty(premiseExists))
            {
                try
                {
                    // Try and get the prenise position.
                    if (bool.Parse(premiseExists))
                    {
                        this.m_premisePos = int.Parse(ConfigurationManager.AppSettings["PremisePosition"]);
                    }
                }
                catch
                {
                    // A position past the array end makes ParseInputPremise skip its loop, leaving
                    // the premise empty.
                    this.m_premisePos = (this.m_inputAddressArray.Length + 1);
                }
            }
            else
            {
                // With no PremiseExists setting the premise starts at the first word.
                this.m_premisePos = 0;
            }

            #endregion

            // Call premise parse
            this.ParseInputPremise();

            // Call the PreDir Parse
            this.ParseInputPreDir();

            // Call the Street Parse
            this.ParseInputStreet();

            // Call the Parity Parse.
            this.ParseInputParity();

            string casing = ConfigurationManager.AppSettings["UseMixedCase"];

            // Check if the casing was auto input
            if (!string.IsNullOrEmpty(casing))
            {
                // Check if we enable the title case
                if (casing.ToLower() == "true")
                {
                    // Enable the TITLE CASE.
                    this.m_outputCasing = "Title";
                }
                else
                {
                    // Make the output string all UPPER CASE.
                    this.m_outputCasing = "Upper";
                }
            }
            else
            {
                this.m_outputCasing = "Upper";
            }
        }
        /// <summary>
        /// This pareses the premise ( i.e. premise number ).
        /// </summary>
        private void ParseInputPremise()
        {
            /***** Setup Variables *****/
            this.m_inputPremise = string.Empty;
            // Note that the premise scan below can override both configured positions depending on
            // the words it meets.
            int addArrayCount = this.m_inputAddressArray.Length;

            /***** Made sure the PremisePos is less than ArrayLength *****/
            if (this.m_premisePos < addArrayCount)
            {
                try
                {
                    // Numeric words are appended with a trailing space until a stop word; e.g.
                    // "123 N Main St" gives premise "123 ", then stops at "N" with predir at 1 and
                    // street at 2.
                    for (int i = this.m_premisePos; i < addArrayCount; i++)
                    {
                        /***** Setup variables *****/
                        Regex nonChars = new Regex("[^a-zA-Z]");
                        // If the current array section contains a / then just add it to the premise and exit the loop.
                        if (this.m_inputAddressArray[i].Contains("/"))
                        {
                            // A fraction word such as "1/2" ends the premise, and the direction
                            // and street are assumed to follow it.
                            this.m_inputPremise += this.m_inputAddressArray[i];
                            // reset the predir and street position
                            this.m_predirPos = i + 1;
                            this.m_streetPos = this.m_predirPos + 1;
                            break;
                        }
                        // If the word contains nothing but letters
                        else if (!nonChars.IsMatch(this.m_inputAddressArray[i]))
                        {
                            /***** Setup variables *****/
                            if (i == 0)
                            {
                                // An all-letter first word that does not begin with "p" (or "p.")
                                // ends the scan with an empty premise and unchanged positions.
                                if (!this.m_inputAddressArray[i].StartsWith("p.", StringComparison.InvariantCultureIgnoreCase) &&
                                    !this.m_inputAddressArray[i].StartsWith("p", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    //only these two variants are considered special and valid for position 0 
                                    break;  
                                }
                                // a first word starting with p is taken as the start of the street
                                this.m_streetPos = i;
                            }
                            else
                            {
                                // reset the predir and street position
                                this.m_predirPos = i;
                                this.m_streetPos = this.m_predirPos + 1;
                            }
                            break;
                        }
                        // Check if the word ends with rd, th, or st
                        else if (this.m_inputAddressArray[i].EndsWith("rd", StringComparison.InvariantCultureIgnoreCase) ||
                                this.m_inputAddressArray[i].EndsWith("th", StringComparison.InvariantCultureIgnoreCase) ||
                                this.m_inputAddressArray[i].EndsWith("st", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // reset the street position
                            this.m_streetPos = i;
                            // Ordinal-like words such as "3rd" or "1st" mark the street start
                            // without changing the predir position.
                            break;
                        }
                        else
                        {
                            // Add the address array word to the premise
                            this.m_inputPremise += string.Format("{0} ", this.m_inputAddressArray[i]);
                        }
                    }
                }
                catch
                {
                    //ignored
                }
            }
        }

        /// <summary>
        /// This pareses the PreDir ( i.e. direction ).
        /// </summary>
        private void ParseInputPreDir()
        {
            // Check if the streetPos is zero, which means we should ignore the predir.
            if (this.m_streetPos != 0)
            {
                /***** Setup Variables *****/
                string south = "SOUTH";
                string north = "NORTH";
                string west = "WEST";
                string east = "EAST";
                // "Z" means no direction was found; ParseInputStreet checks for this exact value.
                this.m_inputPredir = "Z";

                /***** Detect input predir type *****/
                int inputSplitLength = this.m_inputAddressArray.Length;
                if (this.m_predirPos < inputSplitLength)
                {
                    string inputVal = this.m_inputAddressArray[this.m_predirPos];

                    // Make sure the direction is matching the input
                    if (inputVal.Length > 0 &&
                        (north.ToLower().StartsWith(inputVal.ToLower()) ||
                        south.ToLower().StartsWith(inputVal.ToLower()) ||
                        east.ToLower().StartsWith(inputVal.ToLower()) ||
                        west.ToLower().StartsWith(inputVal.ToLower())))
                    {
                        // If there is a direct match, set the input predir
                        this.m_inputPredir = this.m_inputAddressArray[this.m_predirPos].Substring(0, 1);
                    }
                }
            }
            else
            {
                // A street start of 0 means no predir is taken, and clearing the flag keeps
                // ParseInputStreet from moving the street position.
                this.m_inputPredir = "";
                this.m_predirOrStreet = false;
            }
        }

        /// <summary>
        /// This pareses the street name ( i.e. premise street name).
        /// </summary>
        private void ParseInputStreet()
        {
            /***** Setup Variables *****/
            this.m_inputStreet = string.Empty;
            int inputSplitLength = this.m_inputAddressArray.Length;

            // Check if strret pos is zero, again we wont check for it.
            if (this.m_streetPos != 0 &&
                (this.m_predirOrStreet ||
                (this.m_inputPredir == "Z" && this.m_predirPos < this.m_streetPos)))
            {
                // The street position is the same as the predir position, or no direction was
                // found at a predir position before the street position.
                // If no direction was found ("Z"), the street starts at the predir position,
                // otherwise it starts right after the direction.
                if (this.m_inputPredir == "Z")
                {
                    this.m_streetPos = this.m_predirPos;
                }
                else
                {
                    // Street positions past the array end give an empty street, because the loop
                    // never runs.
                    this.m_streetPos = this.m_predirPos + 1;
                }


            }


            for (int i = this.m_streetPos; i < inputSplitLength; i++)
            {
                // Each word gets a trailing space; the trim below removes only the last one.
                this.m_inputStreet += string.Format("{0} ", this.m_inputAddressArray[i]);
            }

            // Check if its a PO Box,
            if (this.m_inputStreet.ToLower().StartsWith("po box"))
            {
                // Input equal to exactly "po box" (6 characters) is left as the street with its
                // trailing space and no premise.
                if (this.m_inputStreet.Length > 6)
                {
                    // Copy input to premise
                    this.m_inputPremise = this.m_inputStreet.Substring(7, (this.m_inputStreet.Length - 7));

                    // Reset input street to po box
                    this.m_inputStreet = "po box";

                    // Remove the seperator ...
                    try
                    {
                        // Remove the last space.
                        int lastSpace = this.m_inputPremise.LastIndexOf(' ');
                        // LastIndexOf returns -1 when there is no space, so Remove throws and the
                        // premise is kept as it is.
                        this.m_inputPremise = this.m_inputPremise.Remove(lastSpace);
                    }
                    catch
                    {
                        //ignored  
                    }

                }
            }
            else
            {
                // Remove the last spcae.
                try
                {
                    int lastSpace = this.m_inputStreet.LastIndexOf(' ');
                    // An empty street gives -1 here, so Remove throws and is caught, leaving the
                    // street empty.
                    this.m_inputStreet = this.m_inputStreet.Remove(lastSpace);
                }
                catch
                {
                    // Ignore
                }
            }
        }

        /// <summary>
        /// This pareses the Parity by determing if the premise number is even or odd.
        /// </summary>
        private void ParseInputParity()
        {
            /***** Setup Variables *****/
            int premiseNumber = 0;

            // Make sure the input premise is a number we can work with.
            if (int.TryParse(this.m_inputPremise, out premiseNumber))
            {
                // Check if the premise number is even
                if ((premiseNumber % 2) == 0)
                {
                    this.m_premiseParity = "EVEN";
                }
                else if ((premiseNumber % 2) == 1)
                {
                    // Parity is ODD
                    this.m_premiseParity = "ODD";
                }
                else
                {
                    // Parity is BOTH
                    this.m_premiseParity = "BOTH";
                }
            }
            else
            {
                // Parity is BOTH
                this.m_premiseParity = "BOTH";
            }
        }

        /// <summary>
        /// Splits the input address
        /// </summary>
        private void SplitInputAddress()
        {
            // Only single spaces separate words; repeated spaces produce empty entries that still
            // count toward positions and length.
            this.m_inputAddressArray = this.m_inputAddress.Split(' ');
            this.m_addressLength = m_inputAddressArray.Length;
        }
    }
}
