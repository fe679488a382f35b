/*
 * Checks the program's rules on header values, line values and failing input. Each test runs the
 * program once over one or more export files, then reads back company.db and the orders folder.
 * Every file is an order, so results are told apart by customer (CASH is 1, WALKIN is 2) or by
 * each failed file's Error.txt. The last test adds a SQLite trigger so that saving fails. It shows
 * that a deadlock stops the run and leaves the file for the next run, instead of failing it.
 */
namespace DorbeTro.Tests;

/// <summary>The header, line and error rules that the imports rest on.</summary>
public class RuleTests
{
    [Fact]
    public void HeaderColumnsFallBackAndAreCutAsTheProgramSays()
    {
        using var importer = new Importer();
        string header = "CustomerCode,BranchCode,Reference,CustomFieldOrder: ucSOSource,TaxMode,MessageBox,CustomerDelID,AddressDelivery,Date,ProductCode,Warehouse,Quantity,UnitPrice";
        // ExportA has no BranchCode, a 60-character reference and INCLUSIVE in capitals. It also
        // has a 600-character message and CustomerDelID 99, which is no delivery address of CASH,
        // with AddressDelivery empty.
        importer.Csv("ExportA.csv", header, $"CASH,,{new string('r', 60)},mail,INCLUSIVE,{new string('m', 600)},99,,2026-12-05,BOLT,MAIN,1,3");
        // In ExportB the quoted AddressDelivery holds a line break yet stays one field, and other
        // is no tax mode name.
        importer.Csv("ExportB.csv", header, "WALKIN,CPT,,,other,short,99,\"Unit 5\nPark Lane\",2026-12-05,BOLT,MAIN,1,3");

        importer.Run();

        // Traced for CASH: the branch falls back to the customer's branch 1, the reference is cut
        // to 50, and the mode matches regardless of case. The message is split 255 + 255 + 90 =
        // 600 over the three lines. With no usable delivery address, DeliverTo is the physical
        // address, whose empty Line3 to Line5 leave blank lines before 2196.
        Assert.Equal("1|50|Inclusive|255|255|90|1 Main Road\nSandton\n\n\n\n2196",
            importer.Rows("SELECT BranchID, length(ExternalOrderNo), TaxMode, length(MessageLine1), length(MessageLine2), length(MessageLine3), DeliverTo FROM SalesDocument WHERE CustomerID = 1"));
        Assert.Equal("mail", importer.Rows("SELECT Value FROM SalesDocumentUserField JOIN SalesDocument ON ID = DocumentID WHERE CustomerID = 1"));
        // For WALKIN the unknown mode gives Exclusive and the short message fills only the first
        // line. DeliverTo is the AddressDelivery text split into lines, with the remaining lines
        // and the postal code empty.
        Assert.Equal("Exclusive|short|||Unit 5\nPark Lane\n\n\n\n",
            importer.Rows("SELECT TaxMode, MessageLine1, MessageLine2, MessageLine3, DeliverTo FROM SalesDocument WHERE CustomerID = 2"));
    }

    [Fact]
    public void LineQuantitiesPricesUnitsAndDiscountsFollowTheRules()
    {
        using var importer = new Importer();
        // Three lines chosen to hit the reservation, price, unit and discount rules against the
        // seeded free quantities.
        importer.Csv("Export4.csv", "CustomerCode,Date,ProductCode,Warehouse,Quantity,UnitPrice,QtyReserved,QtyConfirmed,UnitName,LineDiscountPercentage",
            "CASH,2026-12-06,BOLT,MAIN,10,19.994,y,y,,150",
            "CASH,2026-12-06,NUT,MAIN,3,2,y,y,EA,-5",
            "CASH,2026-12-06,WASHER,MAIN,5,1,y,y,,12.5");
        // ProductID looks BOLT up by id 1 rather than by code, and this file has no QtyConfirmed
        // column.
        importer.Csv("Export9.csv", "CustomerCode,Date,ProductID,Warehouse,Quantity,UnitPrice,QtyReserved", "WALKIN,2026-12-06,1,MAIN,10,1,y");

        importer.Run();

        // BOLT reserves only its 4 free of 10, ToProcess is also 4, and 19.994 is stored as 19.99.
        // With no UnitName it takes default unit 2, and a discount of 150 is saved as 0. NUT has
        // -2 free so nothing is reserved, EA gives unit 1, and -5 is saved as 0. WASHER reserves
        // all 5, has no default unit so UnitID is null, and keeps 12.5.
        Assert.Equal("1|10|4|4|19.99|2|0;2|3|0|0|2|1|0;3|5|5|5|1||12.5",
            importer.Rows("SELECT ItemID, Quantity, Reserved, ToProcess, UnitSellingPrice, UnitID, DiscountPercent FROM SalesDocumentLine WHERE DocumentID IN (SELECT ID FROM SalesDocument WHERE CustomerID = 1) ORDER BY ID"));
        // The ProductID line's reservation is likewise capped at BOLT's 4 free.
        Assert.Equal("1|4", importer.Rows("SELECT ItemID, Reserved FROM SalesDocumentLine WHERE DocumentID IN (SELECT ID FROM SalesDocument WHERE CustomerID = 2)"));
    }

    [Fact]
    public void FilesThatBreakARuleFailWithTheirReason()
    {
        using var importer = new Importer();
        // Each file breaks one rule: no customer column, a warehouse (EAST) the item is not linked
        // to, or an undefined user field. Two have unparseable delivery dates, one an empty
        // quantity and one a non-numeric price. ExportOk breaks none.
        importer.Csv("Export5.csv", "Date,ProductCode,Warehouse,Quantity,UnitPrice", "2026-12-07,BOLT,MAIN,1,3");
        importer.Csv("Export6.csv", "CustomerCode,Date,ProductCode,Warehouse,Quantity,UnitPrice", "CASH,2026-12-07,BOLT,EAST,1,3");
        importer.Csv("Export7.csv", "CustomerCode,CustomFieldOrder: ucNope,Date,ProductCode,Warehouse,Quantity,UnitPrice", "CASH,x,2026-12-07,BOLT,MAIN,1,3");
        importer.Csv("Export8.csv", "CustomerCode,DeliveryDate,Date,ProductCode,Warehouse,Quantity,UnitPrice", "CASH,soon,2026-12-07,BOLT,MAIN,1,3");
        importer.Csv("Export9.csv", "CustomerCode,DeliveryDate,Date,ProductCode,Warehouse,Quantity,UnitPrice", "CASH,2026-xx-01,2026-12-07,BOLT,MAIN,1,3");
        importer.Csv("Export10.csv", "CustomerCode,Date,ProductCode,Warehouse,Quantity,UnitPrice", "CASH,2026-12-07,BOLT,MAIN,,3");
        importer.Csv("Export11.csv", "CustomerCode,Date,ProductCode,Warehouse,Quantity,UnitPrice", "CASH,2026-12-07,BOLT,MAIN,1,abc");
        importer.Csv("ExportOk.csv", "CustomerCode,Date,ProductCode,Warehouse,Quantity,UnitPrice", "CASH,2026-12-07,BOLT,MAIN,1,3");

        importer.Run();

        // A bad file does not stop the others; of the eight files only ExportOk is saved.
        Assert.Equal("1", importer.Rows("SELECT COUNT(*) FROM SalesDocument"));
        Assert.True(File.Exists(importer.Orders + "SuccessfulOrderImports/ExportOk.csv"));
        Assert.Contains("Failed to assign the delivery date 'soon'", importer.Read("FailedOrderImports/Export8.csvError.txt"));
        Assert.Contains("Failed to assign the delivery date '2026-xx-01'", importer.Read("FailedOrderImports/Export9.csvError.txt"));
        Assert.Contains("The columns CustomerID or CustomerCode must be present in the file", importer.Read("FailedOrderImports/Export5.csvError.txt"));
        Assert.Contains("Make sure the ProductCode 'BOLT' is linked to the warehouse", importer.Read("FailedOrderImports/Export6.csvError.txt"));
        Assert.Contains("ucNope", importer.Read("FailedOrderImports/Export7.csvError.txt"));
        // The empty quantity is reported with its text quoted, here as Text: ''.
        Assert.Contains("Text: ''", importer.Read("FailedOrderImports/Export10.csvError.txt"));
        Assert.Contains("Failed to set unit price", importer.Read("FailedOrderImports/Export11.csvError.txt"));
    }

    [Fact]
    public void DeadlockedSaveEndsTheRunAndLeavesTheFileForTheNextRun()
    {
        using var importer = new Importer();
        // The trigger makes every insert into SalesDocument abort with a deadlock message.
        importer.Execute("CREATE TRIGGER busy BEFORE INSERT ON SalesDocument BEGIN SELECT RAISE(ABORT, 'Transaction was deadlocked on lock resources'); END;");
        importer.Csv("Export1.csv", "CustomerCode,Date,ProductCode,Warehouse,Quantity,UnitPrice", "CASH,2026-12-09,BOLT,MAIN,1,3");

        // The deadlock ends the run with exit code 1, and the file is neither moved nor given an
        // Error.txt.
        Assert.Equal(1, importer.Run().ExitCode);
        Assert.True(File.Exists(importer.Orders + "Export1.csv"));
        Assert.False(File.Exists(importer.Orders + "FailedOrderImports/Export1.csvError.txt"));

        // Once the trigger is dropped, the same file imports. The aborted insert was never
        // committed, so the saved document is still number 0000001.
        importer.Execute("DROP TRIGGER busy");
        importer.Run();
        Assert.Equal("SO0000001", importer.Rows("SELECT OrderNo FROM SalesDocument"));
    }
}
