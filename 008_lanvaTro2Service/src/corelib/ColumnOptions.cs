namespace corelib
{
   /// <summary>Enumeration of settings for table field columns.</summary>
   /// <remarks>Values are powers of two so that they can be combined.</remarks>
   public enum ColumnOptions : int
   {
      /// <summary>No settings, the default.</summary>
      None = 0,

      /// <summary>NULLs allowed.</summary>
      AllowNulls = 1 << 0,

      /// <summary>Field is the primary key.</summary>
      PrimaryKey = 1 << 1,

      /// <summary>Field is auto-incremented.</summary>
      Identity = 1 << 2
   };
}
