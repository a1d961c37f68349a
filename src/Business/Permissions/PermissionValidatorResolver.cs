/*
 * Declares an empty permission-resolver contract and implementation, registered as a singleton at
 * startup.
 */
namespace GALREVAN.FileManagementService.Business.Permissions
{
    public interface IPermissionValidatorResolver
    {
    }

    public class PermissionValidatorResolver : IPermissionValidatorResolver
    {
    }
}
