/*
 * Gives the service Firebase-backed Google Cloud Storage through a CloudStorageGCS instance.
 */
namespace Talremex.Cloud
{
    // Google Cloud Storage
    public class CloudServiceGoogleStorage : CloudService
    {
        public CloudServiceGoogleStorage()
        {
            this.storage = new CloudStorageGCS();
        }
    }
}
