/*
 * Write-caching state shared by database subclasses: a text buffer plus a flag, exposed publicly
 * through a property.
 */
using Talremex.GUI;
using Talremex.Reports;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;


public abstract partial class DataBase
{
    protected StringBuilder cache_builder = new StringBuilder();//cached data
    protected bool cache_writes;
    /// <summary>
    /// Setting this changes only the flag; the buffer keeps its contents.
    /// </summary>
    public bool cacheWrites { get { return this.cache_writes; } set { this.cache_writes = value; } }
}
