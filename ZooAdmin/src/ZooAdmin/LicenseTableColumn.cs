/*
 * Columns of a license table, numbered from zero, with each Description attribute holding the
 * column's caption; the last two members name hidden cluster and license reference columns.
 */
using System;
using System.ComponentModel;

namespace ZooAdmin
{
    public enum LicenseTableColumn
    {
        [Description("Product")]         Product = 0,
        [Description("Type")]            Type,
        [Description("Serial Number")]   SerialNo,
        [Description("State")]           State,
        [Description("Computer")]        Computer,
        [Description("User")]            User,
        [Description("Date Assigned")]   DateAssigned,
        [Description("HiddenClusterRef")]HiddenClusterRef,
        [Description("HiddenLicenseRef")] HiddenLicenseRef
    }
}
