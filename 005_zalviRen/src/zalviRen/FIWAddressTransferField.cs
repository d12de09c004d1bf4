using System.Web.UI.WebControls;

namespace zalviRen
{
    /// <summary>
    /// Hidden field that carries one output field of the UK or rest-of-world addressing lookup to
    /// the client, which copies it into the mapped address boxes.
    /// </summary>
    public class FIWAddressTransferField : HiddenField
    {
    }
}
