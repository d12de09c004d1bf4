/*
 * Option values are distinct powers of two, so they combine bitwise.
 */
namespace corelib
{
	public enum ColumnOptions
	{
		None = 0,
		AllowNulls = 1,
		PrimaryKey = 2,
		Identity = 4,
	}
}
