/*
 * Lists the permission kinds as fixed integer codes, from 0 to 5.
 */
namespace Dorvitec.Business.ReportBusiness
{
    public enum RightType
    {
        AddNew = 0,
        Modify = 1,
        DeleteRec = 2,
        ReadRec = 3,
        Post = 4,
        AddIn = 5,
    }
}
