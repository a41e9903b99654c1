/*
 * Declares two static members of the partial DBOptimizer class: a repair method with an empty body
 * and a label-cleanup method that returns zero.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Talremex.Database;
using Talremex.DataExtraction.Integration;
using Talremex.DataExtraction.Web;
using Talremex.GUI;
using Talremex.MoneyManager;



namespace Talremex.Scheduler
{
    public partial class DBOptimizer
    {



        public static void repairDBFromTempTable(FFUser.signInInfo sii)
        {



        }

        /// <summary>
        /// Returns zero for any userName, including null, because the body never reads its
        /// argument.
        /// </summary>
        public static int removeDoubleEmptyLabels(string userName)
        {
            return 0;
        }
    }
}
