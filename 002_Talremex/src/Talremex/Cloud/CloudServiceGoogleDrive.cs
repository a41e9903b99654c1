/*
 * Gives the service Google Drive storage, whose constructor runs Drive authorization.
 */
namespace Talremex.Cloud
{
    // Google Cloud Storage Drive
    public class CloudServiceGoogleDrive : CloudService
    {
        public CloudServiceGoogleDrive()
        {
            this.storage = new CloudStorageDrive();
        }
    }
}
