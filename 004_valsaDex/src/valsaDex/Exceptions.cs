using System;

namespace valsaDex
{    
    // Initialisation Exception.
    public class InitException : System.Exception
    {
        public InitException(string message)
            : base(message)
        {
        }
    }

    // Usage Exception.
    public class UsageException : System.Exception
    {
        public UsageException(string message)
            : base(message)
        {
        }
    }


    // Rentatia Exception.
    public class RentatiaException : System.Exception
    {
      private int number_;
      private string message_;

      /// <summary>
      /// The error number and text are read from the RentaTia client at construction time. The
      /// exception must therefore be created right after the failing API call, before any other
      /// call changes the last error.
      /// </summary>
      public RentatiaException(string message) :
        base(message)
      {
        number_ = Rentatia.ClientApi.GetErrorNumber();
        message_ = Rentatia.ClientApi.GetErrorString(number_);
      }

      public int RentatiaErrorNumber
      {
        get
        {
          return number_;
        }
      }

      public string RentatiaErrorMessage
      {
        get
        {
          return message_;
        }
      }
    }

    // Casing Manager Exception.
    public class CasingManagerException : System.Exception
    {
        public CasingManagerException(string message)
            : base(message)
        {
        }
    }

    // Casing Configuration Exception.
    public class CasingConfigurationException : System.Exception
    {
        public CasingConfigurationException(string message)
            : base(message)
        {
        }
    }
}
