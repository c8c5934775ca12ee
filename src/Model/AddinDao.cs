using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Microsoft.Office.AppCompat.Ready365Client.Report.Sql.Model
{
    /// <summary>
    /// Addin stored into Readiness report
    /// </summary>
    [Table("Addins")]
    public class AddinDao
    {
        /// <summary>
        /// Addin daatabase ID
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long Id { get; set; }

        /// <summary>
        /// Readiness report Id
        /// </summary>
        public long ReportId { get; set; }

        /// <summary>
        /// Addin type
        /// </summary>
        [StringLength(maximumLength: 255)]
        public string AddinType { get; set; }

        /// <summary>
        /// 32 bit \ 64 bit Office is used for this addin
        /// </summary>
        [Index]
        [Index("IX_AddinDetails", 1)]
        [StringLength(maximumLength: 3)]
        public string Bitness { get; set; }

        /// <summary>
        /// Addin Class ID
        /// </summary>
        [StringLength(maximumLength: 255)]
        public string Clsid { get; set; }

        /// <summary>
        /// Addin file unique ID
        /// </summary>
        [StringLength(maximumLength: 255)]
        public string FileId { get; set; }

        /// <summary>
        /// Addin file name
        /// </summary>
        [StringLength(maximumLength: 1024)]
        public string FileName { get; set; }

        /// <summary>
        /// Addin friendly name
        /// </summary>
        [Index("IX_AddinDetails", 2)]
        [StringLength(maximumLength: 255)]
        public string FriendlyName { get; set; }

        /// <summary>
        /// Addin publisher name
        /// </summary>
        [Index("IX_AddinDetails", 3)]
        [StringLength(maximumLength: 255)]
        public string PublisherName { get; set; }

        /// <summary>
        /// Addin publisher type (Inbox or Marketplace)
        /// </summary>
        [StringLength(maximumLength: 255)]
        public string PublisherType { get; set; }

        /// <summary>
        /// Addin version
        /// </summary>
        [Index("IX_AddinDetails", 4)]
        [StringLength(maximumLength: 255)]
        public string Version { get; set; }

        /// <summary>
        /// COM add-in program ID
        /// </summary>
        [StringLength(maximumLength: 255)]
        public string ProgId { get; set; }

        /// <summary>
        /// Office client type (ie - Office Outlook, Office Excel, etc)
        /// </summary>
        [Index("IX_AddinDetails", 5)]
        [StringLength(maximumLength: 50)]
        public string OfficeClientType { get; set; }

        /// <summary>
        /// Addin exposed description
        /// </summary>
        [StringLength(maximumLength: 1024)]
        public string Description { get; set; }

        /// <summary>
        /// Name of the machine where this addin was observed
        /// </summary>
        [StringLength(maximumLength: 255)]
        public string MachineName { get; set; }

        /// <summary>
        /// Status of this addin's usage data collection
        /// </summary>
        [StringLength(maximumLength: 255)]
        public string CollectionStatus { get; set; }

        /// <summary>
        /// Indicats whether the addin was used or not
        /// </summary>
        [Index("IX_AddinDetails", 6)]
        public bool IsUsed { get; set; }

        /// <summary>
        /// Date and time when the usage collection for this addin got enabled
        /// </summary>
        [StringLength(maximumLength: 25)]
        public string UsageCollectionEnabledDate { get; set; }

        /// <summary>
        /// Remarks about this addins readiness and also about next steps users can take
        /// </summary>
        [Index("IX_AddinDetails", 7)]
        [StringLength(maximumLength: 1024)]
        public string Remarks { get; set; }

        /// <summary>
        /// Status of this addin in 32 bit Office
        /// </summary>
        [Index]
        [Index("IX_AddinDetails", 8)]
        [StringLength(maximumLength: 255)]
        public string ReadinessStatus_X86 { get; set; }

        /// <summary>
        /// Status of this addin in 64 bit Office
        /// </summary>
        [Index]
        [Index("IX_AddinDetails", 9)]
        [StringLength(maximumLength: 255)]
        public string ReadinessStatus_X64 { get; set; }

        /// <summary>
        /// Generically readiness team has an EOSB (End Of Support Bulletin) that they used to inform the user
        /// </summary>
        [Index("IX_AddinDetails", 10)]
        [StringLength(maximumLength: 255)]
        public string DetailsUrl { get; set; }

        /// <summary>
        /// Is addin supported by readiness team
        /// </summary>
        public bool IsSupported { get; set; }

        /// <summary>
        /// Built-in or Extensibility add-in
        /// </summary>
        [Index("IX_AddinDetails", 11)]
        public bool IsBuiltIn { get; set; }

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
    }
}
