/*
 * Defines the first schema migration for the readiness report database, with every table in the
 * Readiness schema. Up builds a tree of seven tables: Reports at the root, Addins and VbaDocuments
 * each pointing at a report, VbaAnalysisResult, VbaReferences and VbaRemediations each pointing at
 * a document, and VbaAnalysisViolations pointing at an analysis result. Down undoes this in three
 * passes: it drops all foreign keys, then all indexes, then all tables. The partial class pairs
 * with the generated metadata half, which supplies the migration id and reads the target model
 * from resources.
 */
namespace Microsoft.Office.AppCompat.Ready365Client.Report.Sql.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class InitialCreate : DbMigration
    {
        /// <summary>
        /// Each table gets a bigint identity key named Id. A string given maxLength becomes a
        /// bounded column, and a string without one becomes unbounded. Strings are nullable unless
        /// nullable: false is passed. Every child table also gets a single-column index on its
        /// foreign key column.
        /// </summary>
        public override void Up()
        {
            // Holds one row per add-in found for a report. This is the only relationship declared
            // with cascadeDelete true, so deleting a Reports row also deletes its Addins rows.
            // IX_AddinDetails spans eleven columns with Bitness first. A lookup can use it only
            // when it filters from that leading column onward, which is why Bitness also has an
            // index of its own.
            CreateTable(
                "Readiness.Addins",
                c => new
                    {
                        Id = c.Long(nullable: false, identity: true),
                        ReportId = c.Long(nullable: false),
                        AddinType = c.String(maxLength: 255),
                        Bitness = c.String(maxLength: 3),
                        Clsid = c.String(maxLength: 255),
                        FileId = c.String(maxLength: 255),
                        FileName = c.String(maxLength: 1024),
                        FriendlyName = c.String(maxLength: 255),
                        PublisherName = c.String(maxLength: 255),
                        PublisherType = c.String(maxLength: 255),
                        Version = c.String(maxLength: 255),
                        ProgId = c.String(maxLength: 255),
                        OfficeClientType = c.String(maxLength: 50),
                        Description = c.String(maxLength: 1024),
                        MachineName = c.String(maxLength: 255),
                        CollectionStatus = c.String(maxLength: 255),
                        IsUsed = c.Boolean(nullable: false),
                        UsageCollectionEnabledDate = c.String(maxLength: 25),
                        Remarks = c.String(maxLength: 1024),
                        ReadinessStatus_X86 = c.String(maxLength: 255),
                        ReadinessStatus_X64 = c.String(maxLength: 255),
                        DetailsUrl = c.String(maxLength: 255),
                        IsSupported = c.Boolean(nullable: false),
                        IsBuiltIn = c.Boolean(nullable: false),
                        Label1 = c.String(maxLength: 255),
                        Label2 = c.String(maxLength: 255),
                        Label3 = c.String(maxLength: 255),
                        Label4 = c.String(maxLength: 255),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("Readiness.Reports", t => t.ReportId, cascadeDelete: true)
                .Index(t => t.ReportId)
                .Index(t => t.Bitness)
                .Index(t => new { t.Bitness, t.FriendlyName, t.PublisherName, t.Version, t.OfficeClientType, t.IsUsed, t.Remarks, t.ReadinessStatus_X86, t.ReadinessStatus_X64, t.DetailsUrl, t.IsBuiltIn }, name: "IX_AddinDetails")
                .Index(t => t.ReadinessStatus_X86)
                .Index(t => t.ReadinessStatus_X64);
            
            // Holds one scanned VBA file per row. FilePath is the only required string in this
            // table. The link to Reports has no cascade, so a report that still has documents
            // cannot be deleted until those documents are removed. The same holds for each level
            // below, because none of the document-side foreign keys cascade either.
            CreateTable(
                "Readiness.VbaDocuments",
                c => new
                    {
                        Id = c.Long(nullable: false, identity: true),
                        ReportId = c.Long(nullable: false),
                        FilePath = c.String(nullable: false, maxLength: 1024),
                        Username = c.String(maxLength: 255),
                        MachineName = c.String(maxLength: 255),
                        FileStatus = c.String(maxLength: 255),
                        FileChecksum = c.String(maxLength: 255),
                        UniqueIdentifier = c.String(maxLength: 255),
                        VbaProjectHash = c.String(maxLength: 255),
                        VersionScanRun = c.String(maxLength: 50),
                        OfficeCategory = c.String(maxLength: 255),
                        Label1 = c.String(maxLength: 255),
                        Label2 = c.String(maxLength: 255),
                        Label3 = c.String(maxLength: 255),
                        Label4 = c.String(maxLength: 255),
                        TopSeverityCategoryX86 = c.String(maxLength: 255),
                        TopSeverityCategoryX64 = c.String(maxLength: 255),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("Readiness.Reports", t => t.ReportId)
                .Index(t => t.ReportId)
                .Index(t => t.FileStatus)
                .Index(t => t.VbaProjectHash)
                .Index(t => t.TopSeverityCategoryX86)
                .Index(t => t.TopSeverityCategoryX64);
            
            // Holds one rule finding per row for a document. Severity is a required integer and
            // Is64BitRule a required flag. Description and References are unbounded and carry no
            // index. Guideline, FileStatus and VBAScanResultCategory are indexed for filtering.
            CreateTable(
                "Readiness.VbaAnalysisResult",
                c => new
                    {
                        Id = c.Long(nullable: false, identity: true),
                        DocumentId = c.Long(nullable: false),
                        Guideline = c.String(maxLength: 255),
                        Category = c.String(maxLength: 255),
                        CheckItemID = c.String(maxLength: 255),
                        CodeRuleName = c.String(maxLength: 255),
                        Description = c.String(),
                        FileStatus = c.String(maxLength: 255),
                        Is64BitRule = c.Boolean(nullable: false),
                        References = c.String(),
                        VBAScanResultCategory = c.String(maxLength: 255),
                        Severity = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("Readiness.VbaDocuments", t => t.DocumentId)
                .Index(t => t.DocumentId)
                .Index(t => t.Guideline)
                .Index(t => t.FileStatus)
                .Index(t => t.VBAScanResultCategory);
            
            // Forms the third level of the document tree, keyed to a VbaAnalysisResult row rather
            // than to a document directly. Line is stored as a bounded string here, while
            // VbaRemediations.Line is an integer. Statement is unbounded.
            CreateTable(
                "Readiness.VbaAnalysisViolations",
                c => new
                    {
                        Id = c.Long(nullable: false, identity: true),
                        AnalysisResultId = c.Long(nullable: false),
                        Line = c.String(maxLength: 255),
                        Member = c.String(maxLength: 255),
                        Module = c.String(maxLength: 255),
                        Statement = c.String(),
                        Type = c.String(maxLength: 50),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("Readiness.VbaAnalysisResult", t => t.AnalysisResultId)
                .Index(t => t.AnalysisResultId);
            
            // Links to a document like VbaAnalysisResult does, but only by DocumentId, with no tie
            // to an analysis result. The composite IX_VbaReferences leads with LineNumber, then
            // Module, Guideline, Type and Member. A query can seek on it only when it constrains
            // LineNumber.
            CreateTable(
                "Readiness.VbaReferences",
                c => new
                    {
                        Id = c.Long(nullable: false, identity: true),
                        DocumentId = c.Long(nullable: false),
                        Guideline = c.String(maxLength: 255),
                        Module = c.String(maxLength: 255),
                        LineNumber = c.String(maxLength: 255),
                        Type = c.String(maxLength: 255),
                        Member = c.String(maxLength: 255),
                        Statement = c.String(),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("Readiness.VbaDocuments", t => t.DocumentId)
                .Index(t => t.DocumentId)
                .Index(t => new { t.LineNumber, t.Module, t.Guideline, t.Type, t.Member }, name: "IX_VbaReferences");
            
            // Holds proposed code changes per document. OriginalCode and ProposedCode are
            // unbounded, and ChangeInfo is capped at 1024 characters. IX_VbaRemediations orders
            // rows by module, then category, then integer line, which matches a per-module listing
            // in line order.
            CreateTable(
                "Readiness.VbaRemediations",
                c => new
                    {
                        Id = c.Long(nullable: false, identity: true),
                        DocumentId = c.Long(nullable: false),
                        ModuleName = c.String(maxLength: 255),
                        Category = c.String(maxLength: 255),
                        Line = c.Int(nullable: false),
                        OriginalCode = c.String(),
                        ProposedCode = c.String(),
                        ChangeInfo = c.String(maxLength: 1024),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("Readiness.VbaDocuments", t => t.DocumentId)
                .Index(t => t.DocumentId)
                .Index(t => new { t.ModuleName, t.Category, t.Line }, name: "IX_VbaRemediations");
            
            // The root table that Addins and VbaDocuments reference. CompletedOn is its only
            // nullable column, so a run that has started but not completed keeps it null while
            // StartedOn is always set. Status is a plain integer, and MachineName, UserName and
            // RTVersion are all required.
            CreateTable(
                "Readiness.Reports",
                c => new
                    {
                        Id = c.Long(nullable: false, identity: true),
                        Status = c.Int(nullable: false),
                        StartedOn = c.DateTime(nullable: false),
                        CompletedOn = c.DateTime(),
                        MachineName = c.String(nullable: false, maxLength: 255),
                        UserName = c.String(nullable: false, maxLength: 255),
                        RTVersion = c.String(nullable: false, maxLength: 50),
                    })
                .PrimaryKey(t => t.Id);
            
        }
        
        /// <summary>
        /// Reverses Up completely. The order of the three passes matters: foreign keys must go
        /// before the tables they link, because a table that is still referenced by a constraint
        /// cannot be dropped.
        /// </summary>
        public override void Down()
        {
            // Foreign keys are identified by dependent table, dependent column and principal
            // table, matching the ForeignKey calls in Up. Both links into Reports are removed
            // first, then the document links, then the analysis-result link.
            DropForeignKey("Readiness.VbaDocuments", "ReportId", "Readiness.Reports");
            DropForeignKey("Readiness.Addins", "ReportId", "Readiness.Reports");
            DropForeignKey("Readiness.VbaRemediations", "DocumentId", "Readiness.VbaDocuments");
            DropForeignKey("Readiness.VbaReferences", "DocumentId", "Readiness.VbaDocuments");
            DropForeignKey("Readiness.VbaAnalysisResult", "DocumentId", "Readiness.VbaDocuments");
            DropForeignKey("Readiness.VbaAnalysisViolations", "AnalysisResultId", "Readiness.VbaAnalysisResult");
            // The two composite indexes are dropped by the explicit names given in Up. The
            // single-column indexes are dropped by column array, which resolves to the framework's
            // conventional index name for those columns. A name changed in Up must be changed here
            // to match.
            DropIndex("Readiness.VbaRemediations", "IX_VbaRemediations");
            DropIndex("Readiness.VbaRemediations", new[] { "DocumentId" });
            DropIndex("Readiness.VbaReferences", "IX_VbaReferences");
            DropIndex("Readiness.VbaReferences", new[] { "DocumentId" });
            DropIndex("Readiness.VbaAnalysisViolations", new[] { "AnalysisResultId" });
            // Indexes are removed in the reverse of their creation order within each table.
            DropIndex("Readiness.VbaAnalysisResult", new[] { "VBAScanResultCategory" });
            DropIndex("Readiness.VbaAnalysisResult", new[] { "FileStatus" });
            DropIndex("Readiness.VbaAnalysisResult", new[] { "Guideline" });
            DropIndex("Readiness.VbaAnalysisResult", new[] { "DocumentId" });
            DropIndex("Readiness.VbaDocuments", new[] { "TopSeverityCategoryX64" });
            DropIndex("Readiness.VbaDocuments", new[] { "TopSeverityCategoryX86" });
            DropIndex("Readiness.VbaDocuments", new[] { "VbaProjectHash" });
            DropIndex("Readiness.VbaDocuments", new[] { "FileStatus" });
            DropIndex("Readiness.VbaDocuments", new[] { "ReportId" });
            DropIndex("Readiness.Addins", new[] { "ReadinessStatus_X64" });
            DropIndex("Readiness.Addins", new[] { "ReadinessStatus_X86" });
            // IX_AddinDetails is removed by name. Its Bitness column still has the separate index
            // dropped on the next line.
            DropIndex("Readiness.Addins", "IX_AddinDetails");
            DropIndex("Readiness.Addins", new[] { "Bitness" });
            DropIndex("Readiness.Addins", new[] { "ReportId" });
            // Reports can be dropped first only because the two foreign keys pointing at it were
            // already removed at the top of this method. A new table that references Reports would
            // need its foreign key dropped before this line.
            DropTable("Readiness.Reports");
            DropTable("Readiness.VbaRemediations");
            DropTable("Readiness.VbaReferences");
            DropTable("Readiness.VbaAnalysisViolations");
            DropTable("Readiness.VbaAnalysisResult");
            DropTable("Readiness.VbaDocuments");
            // Addins is dropped last, which leaves nothing from Up remaining in the Readiness
            // schema.
            DropTable("Readiness.Addins");
        }
    }
}
