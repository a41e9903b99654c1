using System.Collections.Generic;

namespace quasania.api2.models
{
    /// <summary>
    /// What a client asks to connect: the bank's domain, the user's id there and the login
    /// credentials. BankConnection adds the stored state; its copy constructor copies these
    /// properties, so they must stay properties.
    /// </summary>
    public class BankConnectionRequest
    {
        public string domain { get; set; }
        public string userId { get; set; }
        public List<string> credentials { get; set; }
    }
}
