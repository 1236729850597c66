/*
 * Message contract with no members, so replies built from it carry no headers or body content.
 */
namespace MinoTia.WSEventing
{
    using System.ServiceModel;
    using MinoTia.WSEventing.Common;


    [MessageContract]
    public class UnsubscribeResponse
    {
    }
}
