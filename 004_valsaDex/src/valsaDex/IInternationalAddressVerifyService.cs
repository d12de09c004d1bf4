/*
 * Declares the web service contract for international address verification, which has one Process
 * operation. Process takes an address, processing options and a set of requested processes, and
 * returns a result.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace valsaDex
{
    /// <summary>
    /// Contract of the international address verification web service.
    /// </summary>
    [ServiceContract(Namespace = "http://www.helpitsystems.com/matchit_api/webservices/")]
    public interface IInternationalAddressVerifyService
    {
        [OperationContract()]
        ProcessResult Process(Address address, ProcessOptions processOptions, Processes processes);
    }

    /// <summary>
    /// Each value is a distinct power of two, so processes can be combined with OR, for example
    /// Parse|Verify = 18; EnumMember marks each value for data contract serialization.
    /// </summary>
    [Flags]
    [DataContractAttribute(Namespace = "http://www.helpitsystems.com/matchit_api/webservices/")]
    public enum Processes
    {
        [EnumMember()]
        Country = 1,
        [EnumMember()]
        Parse = 2,
        [EnumMember()]
        Match = 4,
        [EnumMember()]
        Format = 8,
        [EnumMember()]
        Verify = 16,
        [EnumMember()]
        Search = 32,
        [EnumMember()]
        Geocode = 64,
        [EnumMember()]
        Query = 128,
        [EnumMember()]
        AMAS = 256,
        [EnumMember()]
        CASS = 512,
        [EnumMember()]
        SERP = 1024,
        [EnumMember()]
        AutoComplete = 2048,
    };
}
