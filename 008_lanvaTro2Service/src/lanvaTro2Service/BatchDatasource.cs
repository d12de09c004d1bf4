using System.Security;
using System.Xml.XPath;
using System.Xml.Serialization;
using core;
using corelib;

namespace lanvaTro2Service
{
   /// <summary>
   /// inherits DataSource 
   /// extra member variables that will not be used in cases of single-edit mode
   /// extra peramters for threading and memory managing
   /// </summary>
   public class BatchDatasource : DataSource
   {
      /// <summary>
      /// The maximum number of matches per batch cluster.
      /// This allows tighter control over the amount of memory allocated to each thread.
      /// If running a dual datasource configuration, then this number should be doubled for the total possible memory allocation for the engine/query logic. (2 datasource sets the query takes 2 source tables)
      /// Default value is 10 (giving 15 records total per cluster, the 5 being the golden source records the 10 being the highest matching scores)
      /// </summary>
      public int MaxClusterSize { get; set; }

      /// <summary>
      /// Minimum threshold to return
      /// </summary>
      public double MinimumScoreThreshold { get; set; }

   }
}
