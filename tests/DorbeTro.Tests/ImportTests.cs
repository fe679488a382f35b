/*
 * Each test runs the built program end to end on its own fresh Importer copy, then checks what
 * each kind of import produced. Every test writes one or more export files and runs the program
 * once. It then checks the SalesDocument, SalesDocumentLine and SalesDocumentUserField rows in
 * company.db, and the Successful or Failed folder the file was moved to. Expected ids and codes
 * are traced from Importer's seed rows. The first document saved in each test is expected to be
 * numbered 0000001 after its prefix.
 */
namespace DorbeTro.Tests;

/// <summary>One test a job: each kind of document saved and moved, a rejected file, the settings.</summary>
public class ImportTests
{
    /// <summary>
    /// Line columns shared by the shorter tests and appended after their header columns; with a row
    /// ending in BOLT,MAIN,1,3 they name item 1 in warehouse 1, quantity 1 at price 3.
    /// </summary>
    const string Lines = "ProductCode,Warehouse,Quantity,UnitPrice";

    [Fact]
    public void OrderIsSavedWithHeaderAndLinesAndMovedWithItsResults()
    {
        using var importer = new Importer();
        // Both rows repeat the same header values and differ only in their line columns, so they
        // make one SalesDocument with two lines. In the seed, CASH is customer 1, CPT branch 2,
        // WASHER item 3, BOLT item 1 and EA unit 1.
        importer.Csv("Export1.csv",
            "CustomerCode,BranchCode,Reference,Description,Date,DeliveryDate,CustomerTaxType,MessageBox,CustomerDelID,Address,ProjectCode,OverallDiscount,RepCode,Comment,OrderStatus,TaxMode,CustomFieldOrder: ucSOSource,"
                + "ProductCode,Warehouse,Quantity,UnitPrice,LineItemComment,LineItemTaxCode,QtyReserved,QtyConfirmed,ProjectCode-Line,UnitName,LineDiscountPercentage,GLAccountCode,LineRepCode",
            "CASH,CPT,PO-1,Bolts,2026-12-01,2026/12/20 08:00,1,Hello,7,x,P1,5,REP1,call first,NEW,Exclusive,web,WASHER,MAIN,2,10.5,first,1,y,y,P1,EA,10,4000,REP1",
            "CASH,CPT,PO-1,Bolts,2026-12-01,2026/12/20 08:00,1,Hello,7,x,P1,5,REP1,call first,NEW,Exclusive,web,BOLT,MAIN,1,3,,,y,y,,,,,");

        Assert.Equal(0, importer.Run().ExitCode);

        // The delivery date 2026/12/20 08:00 is stored as 2026-12-20, Reference lands in
        // ExternalOrderNo, and CustomerTaxType 1 becomes TaxTypeID 1 through the TaxRate code.
        Assert.Equal("SalesOrder|SO0000001|1|2|PO-1|Bolts|2026-12-01|2026-12-20|Exclusive|1|Hello|1|5|1|1",
            importer.Rows("SELECT Kind, OrderNo, CustomerID, BranchID, ExternalOrderNo, Description, OrderDate, DeliveryDate, TaxMode, TaxTypeID, MessageLine1, ProjectID, DiscountPercent, RepID, OrderStatusID FROM SalesDocument"));
        // CustomerDelID 7 picks delivery address 7 of CASH, whose first line is Dock 7, while
        // InvoiceTo takes the customer's postal address.
        Assert.StartsWith("Dock 7", importer.Rows("SELECT DeliverTo FROM SalesDocument"));
        Assert.StartsWith("PO Box 9", importer.Rows("SELECT InvoiceTo FROM SalesDocument"));
        Assert.Equal("ucSOSource|web", importer.Rows("SELECT Name, Value FROM SalesDocumentUserField"));
        // Null columns show as nothing between bars. The BOLT line has no UnitName yet gets unit
        // 2, BOLT's default selling unit BOX. Its QtyReserved y reserves the full 1 because 4 are
        // free, and its blank discount is saved as 0. Both lines carry the header's Exclusive tax
        // mode.
        Assert.Equal("3|1|Exclusive|1|first|2|2|2|10.5|1|1|10|1|1;1|1|Exclusive|||1|1|1|3||2|0||",
            importer.Rows("SELECT ItemID, WarehouseID, TaxMode, TaxTypeID, Note, Quantity, Reserved, ToProcess, UnitSellingPrice, ProjectID, UnitID, DiscountPercent, GLAccountID, RepID FROM SalesDocumentLine ORDER BY ID"));
        // The export is moved, not copied, and the result message is written beside it as the file
        // name plus Results.txt.
        Assert.False(File.Exists(importer.Orders + "Export1.csv"));
        Assert.True(File.Exists(importer.Orders + "SuccessfulOrderImports/Export1.csv"));
        Assert.Equal("Order SO0000001 was added to Sage Evolution", importer.Read("SuccessfulOrderImports/Export1.csvResults.txt").Trim());
    }

    [Fact]
    public void QuotationIsSavedWithItsQuoteReferenceAndMovedWithItsResults()
    {
        using var importer = new Importer();
        // Apart from the file name, only the CustomerID and QuoteReference columns differ from an
        // order file. Customer 1 is found by id, and the reference lands in ExternalOrderNo.
        importer.Csv("Export Quote 12.csv", "CustomerID,QuoteReference,Date," + Lines, "1,Q-77,2026-12-02,NUT,MAIN,5,1.25");

        importer.Run();

        // Quotations take the QU prefix; NUT is item 2.
        Assert.Equal("SalesOrderQuotation|QU0000001|1|Q-77", importer.Rows("SELECT Kind, OrderNo, CustomerID, ExternalOrderNo FROM SalesDocument"));
        Assert.Equal("2|5|1.25", importer.Rows("SELECT ItemID, Quantity, UnitSellingPrice FROM SalesDocumentLine"));
        Assert.Equal("Quote QU0000001 was added to Sage Evolution", importer.Read("SuccessfulQuoteImports/Export Quote 12.csvResults.txt").Trim());
    }

    [Fact]
    public void CreditNoteIsSavedAndMovedWithItsResults()
    {
        using var importer = new Importer();
        // Two rows for the same customer give one credit note with two lines: BOLT (item 1) at
        // quantity 1 and NUT (item 2) at quantity 2.
        importer.Csv("Export Credit Request 3.csv", "CustomerCode,Date," + Lines, "CASH,2026-12-03,BOLT,MAIN,1,3", "CASH,2026-12-03,NUT,MAIN,2,4");

        importer.Run();

        Assert.Equal("CreditNote|CN0000001|1", importer.Rows("SELECT Kind, OrderNo, CustomerID FROM SalesDocument"));
        Assert.Equal("1|1;2|2", importer.Rows("SELECT ItemID, Quantity FROM SalesDocumentLine ORDER BY ID"));
        Assert.Equal("Credit Note CN0000001 was added to Sage Evolution", importer.Read("SuccessfulCreditNoteImports/Export Credit Request 3.csvResults.txt").Trim());
    }

    [Fact]
    public void FileWithAnUnknownCustomerIsMovedToFailedWithItsError()
    {
        using var importer = new Importer();
        // NOBODY is no customer code in the seed, so the file fails with nothing saved. The
        // message goes to the file name plus Error.txt in FailedOrderImports.
        importer.Csv("Export2.csv", "CustomerCode,Date," + Lines, "NOBODY,2026-12-04,BOLT,MAIN,1,3");

        importer.Run();

        Assert.Equal("0", importer.Rows("SELECT COUNT(*) FROM SalesDocument"));
        Assert.True(File.Exists(importer.Orders + "FailedOrderImports/Export2.csv"));
        Assert.Contains("Failed to find customer with code 'NOBODY'", importer.Read("FailedOrderImports/Export2.csvError.txt"));
    }

    [Fact]
    public void SdkFolderOfTheSettingIsPutInPlaceAndTheOrderIsStillSaved()
    {
        using var importer = new Importer();
        // With renamed_Pastel.Evolution.dll gone from the app folder, the run is expected to copy
        // the contents of the one folder under SDKs back into it, extra.txt included. Single fails
        // the test unless exactly one such folder exists.
        File.Delete(Path.Combine(importer.App, "renamed_Pastel.Evolution.dll"));
        File.WriteAllText(Path.Combine(Directory.GetDirectories(Path.Combine(importer.App, "SDKs")).Single(), "extra.txt"), "sdk");
        importer.Csv("Export8.csv", "CustomerCode,Date," + Lines, "CASH,2026-12-08,BOLT,MAIN,1,3");

        importer.Run();

        Assert.True(File.Exists(Path.Combine(importer.App, "renamed_Pastel.Evolution.dll")));
        Assert.True(File.Exists(Path.Combine(importer.App, "Pastel.Evolution.dll")));
        Assert.Equal("sdk", File.ReadAllText(Path.Combine(importer.App, "extra.txt")));
        // The order is still saved after the SDK files are put in place.
        Assert.Equal("SO0000001", importer.Rows("SELECT OrderNo FROM SalesDocument"));
    }

    [Fact]
    public void MissingSettingStopsTheProgramBeforeAnyFileIsRead()
    {
        // The authKey entry is removed from the program's config.
        using var importer = new Importer(skipSetting: "authKey");
        importer.Csv("Export3.csv", "CustomerCode,Date," + Lines, "CASH,2026-12-04,BOLT,MAIN,1,3");

        var (exitCode, output) = importer.Run();

        // The run is expected to fail with a NullReferenceException and a non-zero exit code. The
        // export stays where it was and no document is saved.
        Assert.NotEqual(0, exitCode);
        Assert.Contains("NullReferenceException", output);
        Assert.True(File.Exists(importer.Orders + "Export3.csv"));
        Assert.Equal("0", importer.Rows("SELECT COUNT(*) FROM SalesDocument"));
    }
}
