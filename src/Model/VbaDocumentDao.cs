using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Microsoft.Office.AppCompat.Ready365Client.Report.Sql.Model
{
    /// <summary>
    /// VBA document stored into Readiness report
    /// </summary>
    [Table("VbaDocuments")]
    public class VbaDocumentDao
    {
        /// <summary>
        /// VBA document successfully created into Readiness report
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long Id { get; set; }

        /// <summary>
        /// Linked Readiness report
        /// </summary>
        public long ReportId { get; set; }

        /// <summary>
        /// VBA document file path
        /// </summary>
        [Required]
        [StringLength(maximumLength: 1024)]
        public string FilePath { get; set; }

        /// <summary>
        /// Current user name
        /// </summary>
        [StringLength(maximumLength: 255)]
        public string Username { get; set; }

        /// <summary>
        /// Name of machine where this document was collected
        /// </summary>
        [StringLength(maximumLength: 255)]
        public string MachineName { get; set; }

        /// <summary>
        /// VBA document readines status after the latest validation
        /// </summary>
        [Index]
        [StringLength(maximumLength: 255)]
        public string FileStatus { get; set; }

        /// <summary>
        /// Document file checksum
        /// </summary>
        [StringLength(maximumLength: 255)]
        public string FileChecksum { get; set; }

        /// <summary>
        /// VBA document unique identifier
        /// </summary>
        [StringLength(maximumLength: 255)]
        public string UniqueIdentifier { get; set; }

        /// <summary>
        /// VBA project hash
        /// </summary>
        [Index]
        [StringLength(maximumLength: 255)]
        public string VbaProjectHash { get; set; }

        /// <summary>
        /// Readiness tool version
        /// </summary>
        [StringLength(maximumLength: 50)]
        public string VersionScanRun { get; set; }

        /// <summary>
        /// Office client type (ie - Office Outlook, Office Excel, etc)
        /// </summary>
        [StringLength(maximumLength: 255)]
        public string OfficeCategory { get; set; }

        /// <summary>
        /// Vendor specified (Usage) detail point 1
        /// </summary>
        [StringLength(maximumLength: 255)]
        public string Label1 { get; set; }

        /// <summary>
        /// Vendor specified (Usage) detail point 2
        /// </summary>
        [StringLength(maximumLength: 255)]
        public string Label2 { get; set; }

        /// <summary>
        /// Vendor specified (Usage) detail point 3
        /// </summary>
        [StringLength(maximumLength: 255)]
        public string Label3 { get; set; }

        /// <summary>
        /// Vendor specified (Usage) detail point 4
        /// </summary>
        [StringLength(maximumLength: 255)]
        public string Label4 { get; set; }

        /// <summary>
        /// X86 readiness status with highest severity
        /// </summary>
        [Index]
        [StringLength(maximumLength: 255)]
        public string TopSeverityCategoryX86 { get; set; }

        /// <summary>
        /// X64 readiness status with highest severity
        /// </summary>
        [Index]
        [StringLength(maximumLength: 255)]
        public string TopSeverityCategoryX64 { get; set; }

        /// <summary>
        /// List of analysis results linked to this document
        /// </summary>
        public ICollection<VbaAnalysisResultDao> AnalysisResults { get; set; }

        /// <summary>
        /// List of VBA references linked to this document
        /// </summary>
        public ICollection<VbaReferenceDao> References { get; set; }

        /// <summary>
        /// List of VBA remediations linked to this document
        /// </summary>
        public ICollection<VbaRemediationDao> Remediations { get; set; }
    }
}
