using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Microsoft.Office.AppCompat.Ready365Client.Report.Sql.Model
{
    /// <summary>
    /// Readiness report
    /// </summary>
    [Table("Reports")]
    public class ReportDao
    {
        /// <summary>
        /// Readiness report Id
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long Id { get; set; }

        /// <summary>
        /// Readiness report status (updated after each scan)
        /// </summary>
        public ReportStatusDao Status { get; set; }

        /// <summary>
        /// Date and time when the scan was started
        /// </summary>
        public DateTime StartedOn { get; set; }

        /// <summary>
        /// Date and time when the scan got completed
        /// </summary>
        public DateTime? CompletedOn { get; set; }

        /// <summary>
        /// Name of the machine where the scan was running
        /// </summary>
        [Required]
        [StringLength(maximumLength: 255)]
        public string MachineName { get; set; }

        /// <summary>
        /// Current user name
        /// </summary>
        [Required]
        [StringLength(maximumLength: 255)]
        public string UserName { get; set; }

        /// <summary>
        /// Readiness tool version used for this scan
        /// </summary>
        [Required]
        [StringLength(maximumLength: 50)]
        public string RTVersion { get; set; }

        /// <summary>
        /// List of Readiness addins collected during this scan
        /// </summary>
        public virtual ICollection<AddinDao> Addins { get; set; }

        /// <summary>
        /// List of VBA documents collected for this Readiness report
        /// </summary>
        public virtual ICollection<VbaDocumentDao> VbaDocuments { get; set; }
    }
}
