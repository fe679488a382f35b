/*
 * Imports CSV files whose names start with Export from a configured folder and turns each one into
 * a single quotation, credit note or sales order through the Pastel.Evolution SDK. Each file then
 * moves to a success or failure folder, with a results or error text file beside it. Before any
 * file is read, Main loads the SDK assemblies for the configured version from an SDKs subfolder,
 * hooks an assembly-resolve redirect to them, swaps the SDK DLLs in the application folder and
 * initialises the database context. DoOrders takes document-level fields from the first data row
 * and makes every data row, the first included, into a line item, using small CSV helpers that
 * turn missing columns into empty strings, zeros or false. Failures go into per-file flags and one
 * error string; any of the five error flags blocks the save, and a save that fails with a timeout
 * or deadlock message ends the process.
 */
using CsvHelper;
using CsvHelper.Configuration;
using Pastel.Evolution;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace DorbeTro
{
    /// <summary>
    /// Holds the settings read once at construction and drives the whole run; all other state lives
    /// in locals inside each file's pass through DoOrders, so nothing carries over from one file to
    /// the next.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Both connection strings come from app settings and are used only as the first two
        /// arguments of DatabaseContext.Initialise in Main.
        /// </summary>
        private string ConnectionString;
        private string CommonConnectionString;
        /// <summary>
        /// serialNum and authkey are read from the settings keys serialNum and authKey (capital K
        /// in the key) and go only to DatabaseContext.Initialise.
        /// </summary>
        private string serialNum;
        private string authkey;
        /// <summary>
        /// Folder scanned for Export files; the result folders are built by plain string
        /// concatenation onto this value, so it has to end with a directory separator for them to
        /// land inside it.
        /// </summary>
        private string DirectoryLoc;
        /// <summary>
        /// Version text that picks the SDKs subfolder to load and copy from, and, through
        /// ConvertToVersionFormat, the version number the assembly redirect asks for.
        /// </summary>
        private string EvolutionSDKVersion;

        /// <summary>
        /// All six settings are read here, before Main touches any of them; a missing key makes
        /// InitializeValues throw, so no Program object is built and no file is processed.
        /// </summary>
        public Program()
        {
            InitializeValues();
        }

        /// <summary>
        /// Runs the start-up steps in a fixed order: the SDK assemblies for the configured version
        /// are loaded and the resolve redirect is hooked, then the DLLs in the application folder
        /// are swapped, and only after both does DatabaseContext.Initialise run and DoOrders start.
        /// An exception from any step ends the program before a single file is read.
        /// </summary>
        private static void Main(string[] args)
        {
            Program program = new Program();
            program.LoadTheCorrectVersionSDKAssemblies(program.EvolutionSDKVersion);
            program.ReplaceTheCorrectVersionSDKFiles(program.EvolutionSDKVersion);
            DatabaseContext.Initialise(program.ConnectionString, program.CommonConnectionString, program.serialNum, program.authkey);
            program.DoOrders();
        }

        /// <summary>
        /// Handles each Export file on its own: reads the CSV, builds one document, saves it when
        /// no error flag is set, and moves the file into the success or failure folder for its
        /// document type.
        /// </summary>
        public void DoOrders()
        {
            // Directory.GetFiles returns the matching top-level names as an array before the loop
            // starts, so moving each file out during the loop does not disturb the enumeration.
            // Only files directly in DirectoryLoc whose names begin with Export are picked up.
            foreach (string file in Directory.GetFiles(DirectoryLoc, "Export*"))
            {
                Console.WriteLine("Processing: " + file);
                // These locals are fresh for each file. resetElements, productErrors, orderErrors,
                // userFieldErrors and branchErrors each block the save when true; error collects
                // the text for the error file, with some failures replacing it and others
                // appending to it.
                bool resetElements = false;
                bool productErrors = false;
                bool orderErrors = false;
                bool userFieldErrors = false;
                bool branchErrors = false;
                string error = "";
                int numAddressesAdded = 0;
                bool bMoveFilesToHistory = true;
                bool isException = false;


                // Read in request file - CSV file is 1 request transaction with multiple lines
                CsvConfiguration cv = new CsvConfiguration(CultureInfo.InvariantCulture)
                {
                    HasHeaderRecord = true,
                    Delimiter = ","
                };

                // The CsvConfiguration above reads with invariant culture and a comma delimiter,
                // so numbers read through GetField<double> expect a dot as the decimal mark.
                using (var reader = new StreamReader(file))
                {
                    using (var csv = new CsvReader(reader, cv))
                    {
                        //read the 1st line and the 2nd line (1st line and 2nd line needs to include all the headers we need)
                        csv.Read();
                        // The first line is taken as the header record, and every later lookup by
                        // column name resolves against it; CSVContainHeader and the GetXxxFromCSV
                        // helpers all rely on this having happened before the first data row.
                        csv.ReadHeader();
                        // Only columns whose names begin with exactly CustomFieldOrder: or
                        // CustomFieldOrderDetail: (this letter case) are picked. Where is lazy, so
                        // the header list is filtered again each time the result is enumerated.
                        IEnumerable<string> customFieldHeaderNames = csv.Context.Reader.HeaderRecord.Where(h => h.StartsWith("CustomFieldOrder:") || h.StartsWith("CustomFieldOrderDetail:"));

                        // The type string drives which document object is built and which result
                        // folders are used. Only the file name is checked, lowercased: a name
                        // containing quote gives a quotation, else one containing credit request
                        // gives a credit note, else a sales order; quote is tested first, so a
                        // name with both words becomes a quote.
                        string type = "";
                        
                        //QuotationNo, temp Object to store all the quote information
                        SalesDocumentBase newSDRecord = null;

                        // get file type based on file name
                        if (file.Split(Path.DirectorySeparatorChar).Last().ToLower().Contains("quote"))
                        {
                            Console.WriteLine("Creating Sage quote object");
                            newSDRecord = new SalesOrderQuotation();
                            type = "quote";
                        }
                        else if (file.Split(Path.DirectorySeparatorChar).Last().ToLower().Contains("credit request"))
                        {
                            Console.WriteLine("Creating Sage credit note object");
                            newSDRecord = new CreditNote();
                            type = "creditnote";
                        }
                        else
                        {
                            Console.WriteLine("Creating Sage order object");
                            newSDRecord = new SalesOrder();
                            type = "order";
                        }

                        // linecount is 0 only on the first data row, which is when the header
                        // block runs; it is incremented after that block, so every later row only
                        // adds a line item.
                        int linecount = 0;
                        Console.WriteLine("Starting CSV Read");
                        // Each pass reads one data row. A break anywhere inside this loop stops
                        // reading the rest of the file and jumps to the save-or-fail step below,
                        // where the flag set before the break keeps the document from being saved.
                        while (csv.Read())
                        {
                            Console.WriteLine("Processing line " + linecount);
                            Console.WriteLine("Loading variables with CSV field values");
                            // These values are read by column name for every row; a missing column
                            // gives an empty string, and a missing or non-numeric number gives 0,
                            // so a Quantity cell of abc makes quantity 0 here.
                            string recordId = GetFieldValueFromCSV(csv, "ID");
                            string orderDate = GetFieldValueFromCSV(csv, "Date");
                            double quantity = GetDoubleValueFromCSV(csv, "Quantity");
                            double unitPrice = GetDoubleValueFromCSV(csv, "UnitPrice");
                            string warehouse = GetFieldValueFromCSV(csv, "Warehouse");

                            // The Comment cell is not put on the document itself; it only becomes
                            // Comment1 of the sales representative objects built for RepCode and
                            // LineRepCode, cut to 80 characters.
                            string comment = GetFieldValueFromCSV(csv, "Comment");
                            // The two address cells are only fallbacks, used when the customer's
                            // own physical or postal address comes back blank.
                            string addressDelivery = GetFieldValueFromCSV(csv, "AddressDelivery");
                            string addressPostal = GetFieldValueFromCSV(csv, "AddressPostal");


                            // taxMode is read per row and applied twice on the first row, once to
                            // the header and once to that row's line.
                            string taxMode = GetFieldValueFromCSV(csv, "TaxMode");

                            // Both start as the row's Quantity value (0 if unreadable) and are the
                            // amounts the QtyReserved and QtyConfirmed steps try to allocate; the
                            // cells in those two columns are only checked for presence, never read
                            // as numbers.
                            double quantityReserved = quantity;
                            double quantityConfirmed = quantity;

                            //first line, header
                            if (linecount == 0)
                            {
                                #region Header level changes - Just 1 level operation

                                // QuoteReference is used only when the file name made this a
                                // quote; a failure here is printed and sets no flag. A non-empty
                                // Reference cell, handled further down, overwrites the same
                                // ExternalOrderNo.
                                if (CSVContainHeader(csv, "QuoteReference") & type == "quote")
                                {
                                    try
                                    {
                                        //set the quote externalorderno
                                        string quoteexternalreference = GetFieldValueFromCSV(csv, "QuoteReference");
                                        newSDRecord.ExternalOrderNo = quoteexternalreference;
                                        Console.WriteLine(quoteexternalreference);
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine(ex.ToString());
                                    }
                                }

                                #region Customer and branch setting
                                //check if customer ID header exists
                                try
                                {
                                    // CustomerID wins when both customer columns exist; a
                                    // non-numeric CustomerID is read as 0 by GetIntValueFromCSV.
                                    // Without either column the document cannot be saved, so the
                                    // file is failed on its first row.
                                    if (CSVContainHeader(csv, "CustomerID"))
                                    {
                                        Console.WriteLine("Loading customer id");
                                        //get value from csv
                                        int customerId = GetIntValueFromCSV(csv, "CustomerID");
                                        //try setting the customerID to the new salesses record

                                        newSDRecord.Customer = new Customer(customerId);
                                    }
                                    else if (CSVContainHeader(csv, "CustomerCode"))
                                    {
                                        Console.WriteLine("Loading customer code");
                                        //get value from csv
                                        string customerCode = GetFieldValueFromCSV(csv, "CustomerCode");
                                        //try setting the customerID to the new salesses record
                                        newSDRecord.Customer = new Customer(customerCode);
                                    }
                                    else
                                    {
                                        error = "The columns CustomerID or CustomerCode must be present in the file";
                                        resetElements = true;
                                        //stop reading the file as we cant save this record without a customer..
                                        break;
                                    }
                                }
                                catch (Exception e)
                                {
                                    //error occured while trying to set the customer
                                    if (CSVContainHeader(csv, "CustomerID"))
                                    {
                                        // The catch builds its message from whichever column was
                                        // used, so the error file names the id or code that could
                                        // not be resolved along with the SDK message.
                                        int customerId = GetIntValueFromCSV(csv, "CustomerID");
                                        error = "Failed to find customer with id '" + customerId + "'\nError message: " + e.Message;
                                    }
                                    else if (CSVContainHeader(csv, "CustomerCode"))
                                    {
                                        string customerCode = GetFieldValueFromCSV(csv, "CustomerCode");
                                        error = "Failed to find customer with code '" + customerCode + "'\nError message: " + e.Message;
                                    }
                                    // A customer failure sets resetElements, which the console
                                    // summary prints as CustomerError, and stops reading the file.
                                    resetElements = true;
                                    break;
                                }

                                //if the branch code is not empty - set the salesRecord.branch
                                // else set the salesRecord.branch = sagecustomer.branch
                                if (CSVContainHeader(csv, "BranchCode"))
                                {
                                    // Branch handling has three outcomes: no BranchCode column
                                    // leaves the branch as it is, an empty cell takes the
                                    // customer's own BranchID, and any other value is looked up as
                                    // a branch code. Either lookup failing sets branchErrors and
                                    // stops reading.
                                    string branchCode = GetFieldValueFromCSV(csv, "BranchCode");
                                    if (branchCode.Equals(""))
                                    {
                                        Console.WriteLine("Loading branch from Customer details in Sage");
                                        try
                                        {
                                            // This relies on the customer set just above; the
                                            // error text treats any exception here as the customer
                                            // having no default branch.
                                            int branchId = newSDRecord.Customer.BranchID;
                                            newSDRecord.Branch = new Branch(branchId);
                                        }
                                        catch (Exception e)
                                        {
                                            branchErrors = true;
                                            error = "Couldn't set branch, the customer '" + newSDRecord.Customer.ID + "' doesn't have a default branch.\n\nError message: " + e.Message;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        Console.WriteLine("Loading branch from value provided in CSV");
                                        try
                                        {
                                            //we try and set the branch for the new document we created
                                            newSDRecord.Branch = new Branch(branchCode);
                                        }
                                        catch (Exception e)
                                        {
                                            // The stack trace is written first and the readable
                                            // message about the branch code is appended after it.
                                            error = "Error:" + e.StackTrace.ToString() + "\n";
                                            branchErrors = true;
                                            error += "Could not set branch using BranchCode '" + branchCode + "'";
                                            break;
                                        }
                                    }
                                }
                                #endregion

                                #region Reference setting
                                //try and set the reference number of the document to the customer's reference number, if not - add the order without a reference
                                if (CSVContainHeader(csv, "Reference"))
                                {
                                    // A missing Reference column skips this block entirely; the
                                    // value is only applied when the cell is not empty.
                                    string reference = GetFieldValueFromCSV(csv, "Reference");
                                    try
                                    {
                                        if (!reference.Equals(""))
                                        {
                                            // Only the first 50 characters are kept: a
                                            // 60-character reference loses its last 10.
                                            Console.WriteLine("Setting the External Reference number to: " + reference);
                                            //set the reference and see if this works..
                                            newSDRecord.ExternalOrderNo = TruncateLongString(reference, 50);
                                        }
                                        else
                                        {
                                            // An empty Reference leaves any QuoteReference value
                                            // set earlier in place.
                                            Console.WriteLine("Reference was empty");
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        productErrors = true;
                                        error = "Failed to assigned reference '" + reference + "' to order\nError message: " + e.Message;
                                        break;
                                    }
                                }
                                #endregion

                                #region Update CustomField data for header
                                // Custom field values come from the first data row only, because
                                // this whole block runs only when linecount is 0.
                                if (customFieldHeaderNames != null)
                                {
                                    Console.WriteLine("Loading customfield values");
                                    //Add values for all custom fields on the header
                                    foreach (string header in customFieldHeaderNames)
                                    {
                                        // set customfield data
                                        try
                                        {
                                            //determine which type of custom field it is - will parse as string
                                            if (header.Split(':')[0].ToLower().Equals("customfieldorder"))
                                            {
                                                // The user field name is the text between the first
                                                // and second colon, trimmed: a column named
                                                // CustomFieldOrder: Colour sets the field Colour to
                                                // this row's cell, and CustomFieldOrder:Ref:Old sets
                                                // the field Ref.
                                                newSDRecord.SetUserField(header.Split(':')[1].Trim(), GetFieldValueFromCSV(csv, header));
                                            }
                                            else if (header.Split(':')[0].ToLower().Equals("customfieldorderdetail"))
                                            {
                                                newSDRecord.SetUserField(header.Split(':')[1].Trim(), GetFieldValueFromCSV(csv, header));
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            // This break leaves only the foreach over custom-field
                                            // columns; the CSV loop carries on, but
                                            // userFieldErrors still keeps the document from being
                                            // saved.
                                            userFieldErrors = true;
                                            error += e.ToString() + "\n";
                                            break;
                                        }
                                    }
                                }
                                #endregion

                                #region Tax mode
                                if (CSVContainHeader(csv, "TaxMode"))
                                {
                                    //set variables for inputting tp line items
                                    try
                                    {
                                        // Any value other than inclusive, in any letter case,
                                        // gives Exclusive, an empty cell included: INCLUSIVE gives
                                        // Inclusive and Incl gives Exclusive.
                                        if (taxMode.ToLower().Equals("inclusive"))
                                        {
                                            Console.WriteLine("Setting TaxMode to: Inclusive on the header");
                                            newSDRecord.TaxMode = TaxMode.Inclusive;
                                        }
                                        else
                                        {
                                            Console.WriteLine("Setting TaxMode to: Exclusive on the header");
                                            newSDRecord.TaxMode = TaxMode.Exclusive;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        productErrors = true;
                                        error = "Failed to set taxmode '" + taxMode + "' of order detail\nError message: " + e.Message;
                                        break;
                                    }
                                }
                                #endregion

                                #region Description

                                //try and set the description of the order
                                if (CSVContainHeader(csv, "Description"))
                                {
                                    // A failure here sets productErrors but does not break, so
                                    // reading goes on; the flag still blocks the save at the end.
                                    string description = GetFieldValueFromCSV(csv, "Description");
                                    try
                                    {
                                        if (!description.ToLower().Equals(""))
                                        {
                                            Console.WriteLine("Setting document header description");
                                            //set the description of the temp object
                                            newSDRecord.Description = description;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        productErrors = true;
                                        error = "Failed to assign the description '" + description + "' to the document\nError message: " + e.Message;
                                    }
                                }
                                #endregion

                                #region Delivery Date
                                //try and set the delivery Date of the order
                                if (CSVContainHeader(csv, "DeliveryDate"))
                                {
                                    Console.WriteLine("Trying to set the delivery date");
                                    // Only the text before the first space is kept, so a trailing
                                    // time part is dropped. The rest must be year, then month,
                                    // then day, split by slashes or dashes; with neither separator
                                    // date stays null, indexing it throws, and the catch fails the
                                    // file.
                                    string deliveryDate = GetFieldValueFromCSV(csv, "DeliveryDate").Split(' ')[0];
                                    if (!string.IsNullOrEmpty(deliveryDate))
                                    {
                                        string[] date = null;
                                        if (deliveryDate.Contains('/')) {  date = deliveryDate.Split('/'); }
                                        else if (deliveryDate.Contains('-')) { date = deliveryDate.Split('-'); }


                                        try
                                        {
                                            int year = int.Parse(date[0]);
                                            int month = int.Parse(date[1]);
                                            int day = int.Parse(date[2]);
                                            if (!deliveryDate.ToLower().Equals(""))
                                            {
                                                //set the delivery date
                                                newSDRecord.DeliveryDate = new DateTime(year, month, day);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            productErrors = true;
                                            error = "Failed to assign the delivery date '" + deliveryDate + "' to the document\nError message: " + e.Message;
                                            break;
                                        }
                                    }

                                }
                                #endregion

                                #region Tax Code
                                //try and set the temp order to the taxcode
                                if (CSVContainHeader(csv, "CustomerTaxType"))
                                {
                                    Console.WriteLine("Trying to set the customer tax type on the header");
                                    // A tax type of 0 or an empty cell counts as no tax type, and
                                    // the document keeps whatever tax type it already had.
                                    string taxtype = GetFieldValueFromCSV(csv, "CustomerTaxType");
                                    try
                                    {
                                        if (!taxtype.Equals("0") && !taxtype.Equals(""))
                                        {
                                            Console.WriteLine("Assigning the tax code" + taxtype + " to the document");
                                            newSDRecord.TaxType = new TaxRate(taxtype);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        orderErrors = true;
                                        error = "Failed to assign the tax code '" + taxtype + "' to the document\nError message: " + e.Message;
                                        break;
                                    }
                                }
                                #endregion

                                #region Message Box
                                // add message
                                if (CSVContainHeader(csv, "MessageBox"))
                                {
                                    Console.WriteLine("Trying to set themessage box value on the header");
                                    string messageValue = GetFieldValueFromCSV(csv, "MessageBox");
                                    try
                                    {
                                        // The message is cut into the three message lines: the
                                        // first 255 characters, the next 255, and everything from
                                        // character 510 on, which is not capped. For 300
                                        // characters the parts are 255, 45 and 0 long; for 600
                                        // they are 255, 255 and 90. Math.Max holds the lengths at
                                        // 0 for short text so Substring never gets a negative
                                        // length.
                                        string newLine1 = messageValue.Substring(0, Math.Min(255, messageValue.Length));
                                        string newLine2 = messageValue.Substring(Math.Min(255, messageValue.Length), Math.Min(255, Math.Max(0, messageValue.Length - 255)));
                                        string newLine3 = messageValue.Substring(Math.Min(510, messageValue.Length), Math.Max(0, messageValue.Length - 510));
                                        // try and set the message value
                                        if (!messageValue.Equals(""))
                                        {
                                            newSDRecord.MessageLine1 = newLine1;
                                            newSDRecord.MessageLine2 = newLine2;
                                            newSDRecord.MessageLine3 = newLine3;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        orderErrors = true;
                                        error = "Failed to assign the message box '" + messageValue + "' to the document\nError message: " + e.Message;
                                        break;
                                    }
                                }
                                #endregion

                                #region Delivery Address
                                //add delivery address to the order
                                if (CSVContainHeader(csv, "CustomerDelID"))
                                {
                                    // The customer set on the first row must exist here, since the
                                    // delivery addresses are read from it.
                                    string deliveryAddressID = GetFieldValueFromCSV(csv, "CustomerDelID");
                                    try
                                    {
                                        //get the delivery address and set to the tempOrder
                                        /*try to find the deladr id in the list of own delivery addresses
                                               */
                                        Console.WriteLine("Working on getting the delivery address details for this customer with the provided delivery address ID");
                                        // The cell is compared as text with each delivery address
                                        // ID, so 7 matches ID 7 but 07 does not; the loop stops at
                                        // the first match.
                                        foreach (DeliveryAddress deliveryAddress in newSDRecord.Customer.DeliveryAddresses)
                                        {
                                            if (deliveryAddressID.Equals(deliveryAddress.ID.ToString()))
                                            {
                                                //use this DeliveryAddress object and set it to the FIELD ON THE TempSalesQuotation header level - "DeliverTo"
                                                newSDRecord.DeliverTo = deliveryAddress.Address;
                                                numAddressesAdded++;
                                                break;
                                            }
                                        }
                                        //to detect if the DeliverTo object is populated..?
                                        //we set the maxlen to 40 chars in the address field:
                                        int addressMaxLen = 40;
                                        // If DeliverTo is still null or prints as blank after the
                                        // search, the customer's physical address is used, each
                                        // part cut to 40 characters; if that is all blank too, the
                                        // AddressDelivery cell is used instead.
                                        if (newSDRecord.DeliverTo == null || newSDRecord.DeliverTo.ToString().Trim().Equals(""))
                                        {
                                            

                                            // sage is unable to search for the address based on the 
                                            // ID provided, we set the address to the first physical address of the customer
                                            string line1 = "";
                                            string line2 = "";
                                            string line3 = "";
                                            string line4 = "";
                                            string line5 = "";
                                            string postalCode = "";
                                            Pastel.Evolution.Address physicalAdd = newSDRecord.Customer.PhysicalAddress;
                                            if (physicalAdd != null)
                                            {
                                                try { line1 = TruncateLongString(physicalAdd.Line1, addressMaxLen); } catch (NullReferenceException) { line1 = ""; }
                                                try { line2 = TruncateLongString(physicalAdd.Line2, addressMaxLen); } catch (NullReferenceException) { line2 = ""; }
                                                try { line3 = TruncateLongString(physicalAdd.Line3, addressMaxLen); } catch (NullReferenceException) { line3 = ""; }
                                                try { line4 = TruncateLongString(physicalAdd.Line4, addressMaxLen); } catch (NullReferenceException) { line4 = ""; }
                                                try { line5 = TruncateLongString(physicalAdd.Line5, addressMaxLen); } catch (NullReferenceException) { line5 = ""; }
                                                try { postalCode = TruncateLongString(physicalAdd.PostalCode, addressMaxLen); } catch (NullReferenceException) { postalCode = ""; }
                                            }
                                            if ((line1 + line2 + line3 + line4 + line5 + postalCode).Trim().Equals("")) 
                                            {
                                                Console.WriteLine("Using address from input file as postal on sales document was empty");
                                                string[] input = addressDelivery.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                                                try { line1 = TruncateLongString(input[0], addressMaxLen); } catch (IndexOutOfRangeException) { line1 = ""; }
                                                try { line2 = TruncateLongString(input[1], addressMaxLen); } catch (IndexOutOfRangeException) { line2 = ""; }
                                                try { line3 = TruncateLongString(input[2], addressMaxLen); } catch (IndexOutOfRangeException) { line3 = ""; }
                                                try { line4 = TruncateLongString(input[3], addressMaxLen); } catch (IndexOutOfRangeException) { line4 = ""; }
                                                try { line5 = TruncateLongString(input[4], addressMaxLen); } catch (IndexOutOfRangeException) { line5 = ""; }
                                                try { postalCode = TruncateLongString(input[5], addressMaxLen); } catch (IndexOutOfRangeException) { postalCode = ""; }

                                            }


                                            // A new Address replaces DeliverTo even when only some
                                            // of its six parts are filled.
                                            newSDRecord.DeliverTo = new Address(line1, line2, line3, line4, line5, postalCode);
                                        }
                                        Console.WriteLine("Delivery address setting done");


                                    }
                                    catch (Exception e)
                                    {
                                        productErrors = true;
                                        error = "Failed to add delivery to document\nError message: " + e.Message; ;
                                        break;
                                    }
                                }
                                #endregion

                                #region Customer Postal Address
                                //add postal address to the order
                                if (CSVContainHeader(csv, "Address"))
                                {
                                    // This runs when an Address column exists, but its fallback
                                    // text comes from the AddressPostal column. InvoiceTo is only
                                    // rebuilt when it is null or blank, first from the customer's
                                    // postal address and then from that cell, split and cut to 40
                                    // characters the same way as the delivery address.
                                    Console.WriteLine("Trying to set address based on the value provided");
                                    try
                                    {
                                        //to detect if the InvoiceTo object is populated..?
                                        int addressMaxLen = 40;
                                        if (newSDRecord.InvoiceTo == null || newSDRecord.InvoiceTo.ToString().Trim().Equals(""))
                                        {
                                            string line1 = "";
                                            string line2 = "";
                                            string line3 = "";
                                            string line4 = "";
                                            string line5 = "";
                                            string postalCode = "";
                                            Pastel.Evolution.Address postalAdd = newSDRecord.Customer.PostalAddress;
                                            if (postalAdd != null)
                                            {
                                                Console.WriteLine("Using the customer's postal to populate postal");
                                                try { line1 = TruncateLongString(postalAdd.Line1, addressMaxLen); } catch (NullReferenceException) { line1 = ""; }
                                                try { line2 = TruncateLongString(postalAdd.Line2, addressMaxLen); } catch (NullReferenceException) { line2 = ""; }
                                                try { line3 = TruncateLongString(postalAdd.Line3, addressMaxLen); } catch (NullReferenceException) { line3 = ""; }
                                                try { line4 = TruncateLongString(postalAdd.Line4, addressMaxLen); } catch (NullReferenceException) { line4 = ""; }
                                                try { line5 = TruncateLongString(postalAdd.Line5, addressMaxLen); } catch (NullReferenceException) { line5 = ""; }
                                                try { postalCode = TruncateLongString(postalAdd.PostalCode, addressMaxLen); } catch (NullReferenceException) { postalCode = ""; }
                                            }
                                            if ((line1 + line2 + line3 + line4 + line5 + postalCode).Trim().Equals(""))
                                            {
                                                Console.WriteLine("Using address from input file as postal on invoice was empty");
                                                string[] input = addressPostal.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                                                try { line1 = TruncateLongString(input[0], addressMaxLen); } catch (IndexOutOfRangeException) { line1 = ""; }
                                                try { line2 = TruncateLongString(input[1], addressMaxLen); } catch (IndexOutOfRangeException) { line2 = ""; }
                                                try { line3 = TruncateLongString(input[2], addressMaxLen); } catch (IndexOutOfRangeException) { line3 = ""; }
                                                try { line4 = TruncateLongString(input[3], addressMaxLen); } catch (IndexOutOfRangeException) { line4 = ""; }
                                                try { line5 = TruncateLongString(input[4], addressMaxLen); } catch (IndexOutOfRangeException) { line5 = ""; }
                                                try { postalCode = TruncateLongString(input[5], addressMaxLen); } catch (IndexOutOfRangeException) { postalCode = ""; }
                                            }
                                            newSDRecord.InvoiceTo = new Address(line1, line2, line3, line4, line5, postalCode);
                                        }
                                        Console.WriteLine("Done setting the address");
                                    }
                                    catch (Exception e)
                                    {
                                        orderErrors = true;
                                        error = "Failed to add postal to document\nError message: " + e.Message;
                                        break;
                                    }
                                }
                                #endregion

                                #region Project at header level
                                if (CSVContainHeader(csv, "ProjectCode"))
                                {
                                    string project = GetFieldValueFromCSV(csv, "ProjectCode");
                                    // An empty ProjectCode cell leaves the header project unset; a
                                    // failed lookup sets productErrors without stopping the read.
                                    if (!project.Equals(""))
                                    {
                                        try
                                        {
                                            Console.WriteLine("Setting the project code on the header level");
                                            newSDRecord.Project = new Project(project);
                                        }
                                        catch (Exception e)
                                        {
                                            productErrors = true;
                                            error = "Failed to assign project '" + project + "'  to the document\nError message: " + e.Message;
                                        }
                                    }
                                }
                                #endregion

                                #region Discount percent on header
                                if (CSVContainHeader(csv, "OverallDiscount"))
                                {
                                    string discount = GetFieldValueFromCSV(csv, "OverallDiscount");
                                    try
                                    {
                                        if (!discount.Equals(""))
                                        {
                                            Console.WriteLine("Setting the overall discount on the document");
                                            newSDRecord.DiscountPercent = System.Convert.ToDouble(discount, CultureInfo.InvariantCulture);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        productErrors = true;
                                        error = "Failed to assign overall discount '" + discount + "'  to the document\nError message: " + e.Message;
                                    }
                                }
                                #endregion

                                #region RepCode
                                if (CSVContainHeader(csv, "RepCode"))
                                {
                                    string repCode = GetFieldValueFromCSV(csv, "RepCode");
                                    try
                                    {
                                        // The representative object is built from the code and
                                        // given the row's Comment, cut to 80 characters, as
                                        // Comment1 before it is attached to the document header.
                                        if (!string.IsNullOrEmpty(repCode))
                                        {
                                            Console.WriteLine("Assigning repCode " + repCode + " to the ordocumentder");
                                            SalesRepresentative salesRep = new SalesRepresentative(repCode);
                                            salesRep.Comment1 = TruncateLongString(comment, 80);
                                            newSDRecord.Representative = salesRep;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        orderErrors = true;
                                        error = "Failed to assign repCode '" + repCode + "'  to the document\nError message: " + e.Message;
                                        break;
                                    }
                                }
                                #endregion

                                #region Status

                                if (CSVContainHeader(csv, "OrderStatus"))
                                {
                                    string orderStatusCode = GetFieldValueFromCSV(csv, "OrderStatus");
                                    try
                                    {
                                        // An empty OrderStatus cell leaves the status unset; a
                                        // failed lookup adds the full exception text, not just its
                                        // message, to the error.
                                        if (!String.IsNullOrEmpty(orderStatusCode))
                                        {
                                            Console.WriteLine("Setting the document status on the header");
                                            newSDRecord.OrderStatus = new OrderStatus(orderStatusCode);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        orderErrors = true;
                                        error = "Failed to assign document status '" + orderStatusCode + "' to the document" + e.ToString();
                                        break;
                                    }
                                }
                                #endregion

                                #region Order date
                                //we will do this last so we don't get a none existing exception
                                try
                                {
                                    Console.WriteLine("Setting the document date");
                                    // Convert.ToDateTime parses with the process's current
                                    // culture, unlike the invariant CSV settings, so whether a
                                    // value reads day or month first depends on the machine. An
                                    // empty or missing Date cell throws here and fails the file.
                                    newSDRecord.OrderDate = Convert.ToDateTime(orderDate);
                                }
                                catch (Exception e)
                                {
                                    orderErrors = true;
                                    error = "Failed to assign `date '" + orderDate + "'  to the document\nError message: " + e.Message;
                                    break;
                                }
                                #endregion
                            }
                            #endregion
                            //Increment counter to know where we are for logging purposes
                            linecount++;

                            //we will work on using the same  TempOrder object for all the different transactions / order subsystem
                            OrderDetail o = new OrderDetail();
                            #region Line item updates - tax mode

                            // Each line takes TaxMode from its own row with the same rule as the
                            // header: only inclusive, in any letter case, gives Inclusive.
                            if (CSVContainHeader(csv, "TaxMode"))
                            {
                                //set variables for inputting tp line items
                                try
                                {
                                    if (taxMode.ToLower().Equals("inclusive"))
                                    {
                                        Console.WriteLine("Setting TaxMode to: Inclusive on the line");
                                        o.TaxMode = TaxMode.Inclusive;
                                    }
                                    else
                                    {
                                        Console.WriteLine("Setting TaxMode to: Exclusive on the line");
                                        o.TaxMode = TaxMode.Exclusive;
                                    }
                                }
                                catch (Exception e)
                                {
                                    productErrors = true;
                                    error = "Failed to set taxmode '" + taxMode + "' of order detail\nError message: " + e.Message;
                                    break;
                                }
                            }
                            #endregion

                            // set order details properties for the order
                            #region Line item updates - comments at line level

                            if (CSVContainHeader(csv, "LineItemComment"))
                            {
                                Console.WriteLine("Setting line comment");
                                string lineItemComment = GetFieldValueFromCSV(csv, "LineItemComment");
                                // An empty LineItemComment leaves the line's note unset.
                                if (!lineItemComment.Equals(""))
                                {
                                    o.Note = lineItemComment;
                                }
                            }
                            #endregion

                            #region Line item updates - productID/code

                            // product ID
                            try
                            {
                                // ProductID wins over ProductCode when both columns exist; a
                                // non-numeric ProductID is read as 0. A file with neither column
                                // fails on its first row, after the header fields were already set
                                // on the document.
                                if (CSVContainHeader(csv, "ProductID"))
                                {
                                    Console.WriteLine("Loading product id");
                                    //get value from csv - assign to the OrderDetail object:
                                    int productid = GetIntValueFromCSV(csv, "ProductID");
                                    o.InventoryItem = new InventoryItem(productid);
                                }
                                else if (CSVContainHeader(csv, "ProductCode"))
                                {
                                    Console.WriteLine("Loading product code");
                                    //get value from csv
                                    string productCode = GetFieldValueFromCSV(csv, "ProductCode");
                                    o.InventoryItem = new InventoryItem(productCode);
                                }
                                else
                                {
                                    orderErrors = true;
                                    error = "The columns ProductID or ProductCode must be present in the file";
                                    break;
                                }

                            }
                            catch (Exception e)
                            {
                                // The catch names the id or code that failed and appends the full
                                // exception text, so the error file carries the stack trace as
                                // well.
                                if (CSVContainHeader(csv, "ProductID"))
                                {
                                    int productid = GetIntValueFromCSV(csv, "ProductID");
                                    Console.WriteLine("Failed to find product with id '" + productid + "'");
                                    error = "Failed to find product with id '" + productid + "'";
                                    error += e.ToString();
                                }
                                else if (CSVContainHeader(csv, "ProductCode"))
                                {
                                    string productCode = GetFieldValueFromCSV(csv, "ProductCode");
                                    Console.WriteLine("Failed to find product with code '" + productCode + "'");
                                    error = "Failed to find product with code '" + productCode + "'";
                                    error += e.ToString();
                                }
                                productErrors = true;
                                break;
                            }
                            #endregion

                            #region Line item updates - warehouse on line

                            //sets the warehouse at a document line level
                            if (CSVContainHeader(csv, "Warehouse"))
                            {
                                try
                                {
                                    // The warehouse code is trimmed first; a blank cell leaves the
                                    // line's warehouse as it was.
                                    if (!warehouse.ToLower().Trim().Equals(""))
                                    {
                                        Console.WriteLine("Setting warehouse code on the document line");
                                        //set the warehouse of the line
                                        o.Warehouse = new Warehouse(warehouse.Trim());
                                    }
                                }
                                catch (Exception e)
                                {
                                    productErrors = true;
                                    error = "Failed to find the warehouse '" + warehouse + "'\nError message: " + e.Message;
                                    break;
                                }

                                // Reading the warehouse back from the line is a separate check; an
                                // exception from that read is reported as the product not being
                                // linked to the warehouse, naming the ProductID or ProductCode in
                                // use.
                                try
                                {
                                    Console.WriteLine("Checking to see if this warehouse is valid");
                                    Warehouse test = o.Warehouse;
                                }
                                catch (Exception e)
                                {
                                    if (CSVContainHeader(csv, "ProductID"))
                                    {
                                        int productid = GetIntValueFromCSV(csv, "ProductID");
                                        error = "Failed to assign the warehouse '" + warehouse + "' to the document detail. Make sure the ProductID '" + productid + "' is linked to the warehouse\nError message: " + e.Message;
                                    }
                                    else if (CSVContainHeader(csv, "ProductCode"))
                                    {
                                        string productCode = GetFieldValueFromCSV(csv, "ProductCode");
                                        error = "Failed to assign the warehouse '" + warehouse + "' to the document detail. Make sure the ProductCode '" + productCode + "' is linked to the warehouse\nError message: " + e.Message;
                                    }
                                    productErrors = true;
                                    break;
                                }



                            }
                            #endregion

                            #region Line item updates - line item tax code
                            if (CSVContainHeader(csv, "LineItemTaxCode"))
                            {
                                string taxtype = GetFieldValueFromCSV(csv, "LineItemTaxCode");
                                try
                                {
                                    // Same rule as the header tax type: 0 or an empty cell leaves
                                    // the line's tax type alone.
                                    if (!taxtype.Equals("0") && !taxtype.Equals(""))
                                    {
                                        Console.WriteLine("Setting document line tax type");
                                        o.TaxType = new TaxRate(taxtype);
                                    }
                                }
                                catch (Exception e)
                                {
                                    productErrors = true;
                                    error = "Failed to assign the tax code '" + taxtype + "' to the product\nError message: " + e.Message;
                                    break;
                                }
                            }
                            #endregion

                            #region Line item updates - quantity
                            // set quantity on line
                            try
                            {
                                Console.WriteLine("Setting document quantity");
                                // A failure here is appended to error without a break, so the
                                // remaining lines are still read. A Quantity cell that is not a
                                // number is such a failure, not a quantity of 0.
                                o.Quantity = CSVContainHeader(csv, "Quantity") ? csv.GetField<Double>("Quantity") : quantity;
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("Failed to set the quantity on the document detail");
                                productErrors = true;
                                error += e.ToString() + "\n";
                            }
                            #endregion

                            #region Line item updated - reserved/confirmed
                            if (CSVContainHeader(csv, "QtyReserved"))
                            {
                                try
                                {
                                    Console.WriteLine("Setting document line reserved quantity");
                                    // Stock is that of the line's own item, whether it was found
                                    // by ProductID or ProductCode. Example: quantity 10
                                    // with 4 free reserves 4; with -2 free it reserves 0.
                                    InventoryItem inventoryItem = o.InventoryItem;
                                    // The log reads the ProductCode column, so it prints an empty
                                    // code when the file identifies products by ProductID.
                                    Console.WriteLine("Quantity on Hand for product " + GetFieldValueFromCSV(csv, "ProductCode") + " is " + inventoryItem.QtyFree);

                                    if (inventoryItem.QtyFree >= quantityReserved)
                                    {
                                        o.Reserved = quantityReserved;
                                    }
                                    else if (inventoryItem.QtyFree >= 0)
                                    {
                                        o.Reserved = inventoryItem.QtyFree;
                                    }
                                    else
                                    {
                                        o.Reserved = 0;
                                    }
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine("Failed to set the reserved quantity on the document detail");
                                    productErrors = true;
                                    error += e.ToString() + "\n";
                                }
                            }

                            if (CSVContainHeader(csv, "QtyConfirmed"))
                            {
                                try
                                {
                                    Console.WriteLine("Setting document line confirmed quantity");
                                    InventoryItem inventoryItem = o.InventoryItem;
                                    Console.WriteLine("Quantity on Hand for product " + GetFieldValueFromCSV(csv, "ProductCode") + " is " + inventoryItem.QtyFree);

                                    // ToProcess gets the same clamp as Reserved with the branches
                                    // in another order: quantity 10 with 15 free processes 10,
                                    // with 6 free processes 6, and with -1 free processes 0.
                                    if (inventoryItem.QtyFree >= quantityConfirmed)
                                    {
                                        o.ToProcess = quantityConfirmed;
                                    }
                                    else if (inventoryItem.QtyFree < 0)
                                    {
                                        o.ToProcess = 0;
                                    }
                                    else
                                    {
                                        o.ToProcess = inventoryItem.QtyFree;
                                    }
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine("Failed to set the confirmed quantity on the document detail");
                                    productErrors = true;
                                    error += e.ToString() + "\n";
                                }

                            }
                            #endregion

                            #region Line item updates - item price
                            try
                            {
                                Console.WriteLine("Setting document line selling price");
                                // The price is rounded to two decimals before it is assigned. For
                                // example, 19.994 becomes 19.99. A UnitPrice cell that is not a
                                // number fails the file rather than giving a price of 0.
                                o.UnitSellingPrice = Math.Round(CSVContainHeader(csv, "UnitPrice") ? csv.GetField<Double>("UnitPrice") : unitPrice, 2);
                            }
                            catch (Exception e)
                            {
                                productErrors = true;
                                error = "Failed to set unit price '" + unitPrice.ToString() + "' to the document detail\nError message: " + e.Message;
                                break;
                            }
                            #endregion

                            #region Line item updates - project at line level
                            // if project code header exists
                            if (CSVContainHeader(csv, "ProjectCode-Line"))
                            {
                                // A failed line project lookup sets productErrors without
                                // breaking, so later rows are still read.
                                string project = GetFieldValueFromCSV(csv, "ProjectCode-Line");
                                try
                                {
                                    if (!project.Equals(""))
                                    {
                                        Console.WriteLine("Setting document line project code");
                                        o.Project = new Project(project);
                                    }
                                }
                                catch (Exception e)
                                {
                                    productErrors = true;
                                    error = "Failed to assign project '" + project + "'  to the document at line level\nError message: " + e.Message;
                                }
                            }
                            #endregion

                            #region Line item updates - unit code or Name
                            //try and set the unit by name if the field has been populated
                            if (CSVContainHeader(csv, "UnitName"))
                            {
                                // A non-empty UnitName is looked up by name; an empty cell falls
                                // back to the item's default selling unit.
                                string name = GetFieldValueFromCSV(csv, "UnitName");
                                if (!name.Equals(""))

                                {
                                    try
                                    {
                                        Console.WriteLine("Setting document line default selling unit by using CSV provided value");
                                        o.Unit = new Unit(name);
                                    }
                                    catch (Exception e)
                                    {
                                        error = "Failed to assign the unit based on value provided in CSV.'\nError message: " + e.Message;
                                        Console.WriteLine("Failed to assign the unit base on value provided in CSV.");
                                        Console.WriteLine(e.ToString());
                                        productErrors = true;
                                        break;
                                    }
                                }
                                else
                                {
                                    //blank value, use the default selling unit
                                    try
                                    {
                                        Console.WriteLine("Setting document line default selling unit by checking Sage");
                                        // The default selling unit is applied only when it is not
                                        // null; otherwise the line keeps whatever unit it already
                                        // had.
                                        Unit defaultSellingUnit = o.InventoryItem.DefaultSellingUnit;
                                        if (defaultSellingUnit != null)
                                        {
                                            o.Unit = defaultSellingUnit;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        error = "Failed to assign the unit by using default selling unit in Sage - Please provide valid unit name.'\nError message: " + e.Message;
                                        Console.WriteLine("Failed to assign the unit by using default selling unit in Sage - Please provide valid unit name.\nError message: " + e.Message);
                                        productErrors = true;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                //header doesn't exist, use the default selling unit
                                try
                                {
                                    // Without a UnitName column every line takes the item's
                                    // default selling unit, the same as an empty cell.
                                    Console.WriteLine("Setting document line default selling unit by checking Sage");
                                    Unit defaultSellingUnit = o.InventoryItem.DefaultSellingUnit;
                                    if (defaultSellingUnit != null)
                                    {
                                        o.Unit = defaultSellingUnit;
                                    }
                                }
                                catch (Exception e)
                                {
                                    error = "Failed to assign the unit by using default selling unit in Sage - Please provide valid unit name.'\nError message: " + e.Message;
                                    Console.WriteLine("Failed to assign the unit by using default selling unit in Sage - Please provide valid unit name.\nError message: " + e.Message);
                                    productErrors = true;
                                    break;
                                }

                            }
                            #endregion

                            #region Line item updates - discount percent
                            if (CSVContainHeader(csv, "LineDiscountPercentage"))
                            {
                                Console.WriteLine("Trying to set the document line discount");
                                // The value comes through GetDoubleValueFromCSV, so abc becomes 0
                                // and is applied as a 0 percent discount; values outside 0 to 100,
                                // such as 150 or -5, are skipped with no error and the line keeps
                                // its discount.
                                double discountPercentage = GetDoubleValueFromCSV(csv, "LineDiscountPercentage");

                                try
                                {
                                    if (discountPercentage >= 0 && discountPercentage <= 100)
                                    {
                                        Console.WriteLine("Assigning line discount percentage " + discountPercentage);
                                        o.DiscountPercent = discountPercentage;
                                    }
                                }
                                catch (Exception e)
                                {
                                    productErrors = true;
                                    error = "Failed to assign line discount percentage '" + discountPercentage + "' to order detail\nError message: " + e.Message;
                                    break;
                                }

                            }

                            #endregion

                            #region Line item updates - GL account
                            if (CSVContainHeader(csv, "GLAccountCode"))
                            {
                                string glaccount = GetFieldValueFromCSV(csv, "GLAccountCode");
                                // An empty GLAccountCode leaves the line's account unset; a failed
                                // lookup sets productErrors without breaking.
                                if (!glaccount.Equals(""))
                                {
                                    try
                                    {
                                        Console.WriteLine("Setting the GL account code on the document line");
                                        o.GLAccount = new GLAccount(glaccount);
                                    }
                                    catch (Exception e)
                                    {
                                        productErrors = true;
                                        error = "Failed to assign glaccount '" + glaccount + "'  to the document\nError message: " + e.Message;
                                    }
                                }
                            }
                            #endregion

                            #region Line item updates - Rep Code

                            if (CSVContainHeader(csv, "LineRepCode"))
                            {
                                string lineRepCode = GetFieldValueFromCSV(csv, "LineRepCode");
                                try
                                {
                                    // The line representative gets the row's Comment, cut to 80
                                    // characters, as Comment1, just as the header representative
                                    // does.
                                    if (!string.IsNullOrEmpty(lineRepCode))
                                    {
                                        Console.WriteLine("Assigning line rep code " + lineRepCode + " to the line");
                                        SalesRepresentative salesRep = new SalesRepresentative(lineRepCode);
                                        salesRep.Comment1 = TruncateLongString(comment, 80);
                                        o.Representative = salesRep;
                                    }
                                }
                                catch (Exception e)
                                {
                                    orderErrors = true;
                                    error = "Failed to assign LineRepCode '" + lineRepCode + "'  to document detail\nError message: " + e.Message;
                                    break;
                                }
                            }
                            #endregion

                            //after apply the properties to our individual line, add to the docoument:
                            newSDRecord.Detail.Add(o);

                        }

                        #region "Dispose of objects"
                        // The reader is closed here because the file is moved later in this same
                        // block; the using statements would only close it after that move.
                        reader.Close();
                        #endregion
                        Console.WriteLine("Done building the document, now preparing to submit");
                        #region "Try to save all the sale objects to DB"

                        // checking what type of file it was to move to the correct folder for it to be processed
                        string successDirectoryPath = "";
                        string failedDirectoryPath = "";
                        // The result folders are named by document type and created under
                        // DirectoryLoc for every file; CreateDirectory does nothing when a folder
                        // exists. Because the names are joined by concatenation, a DirectoryLoc
                        // ending in Imports with no trailing separator gives
                        // ImportsFailedOrderImports beside it.
                        if (type.Equals("quote"))
                        {
                            System.IO.Directory.CreateDirectory(DirectoryLoc + "SuccessfulQuoteImports");
                            System.IO.Directory.CreateDirectory(DirectoryLoc + "FailedQuoteImports");
                            successDirectoryPath = DirectoryLoc + "SuccessfulQuoteImports" + Path.DirectorySeparatorChar;
                            failedDirectoryPath = DirectoryLoc + "FailedQuoteImports" + Path.DirectorySeparatorChar;
                        }
                        else if (type.Equals("order"))
                        {
                            System.IO.Directory.CreateDirectory(DirectoryLoc + "SuccessfulOrderImports");
                            System.IO.Directory.CreateDirectory(DirectoryLoc + "FailedOrderImports");
                            successDirectoryPath = DirectoryLoc + "SuccessfulOrderImports" + Path.DirectorySeparatorChar;
                            failedDirectoryPath = DirectoryLoc + "FailedOrderImports" + Path.DirectorySeparatorChar;
                        }
                        else
                        {
                            System.IO.Directory.CreateDirectory(DirectoryLoc + "SuccessfulCreditNoteImports");
                            System.IO.Directory.CreateDirectory(DirectoryLoc + "FailedCreditNoteImports");
                            successDirectoryPath = DirectoryLoc + "SuccessfulCreditNoteImports" + Path.DirectorySeparatorChar;
                            failedDirectoryPath = DirectoryLoc + "FailedCreditNoteImports" + Path.DirectorySeparatorChar;
                        }

                        // SaveToDBException ends up true both for a failed save and for a document
                        // never saved because a flag was set; it alone decides whether the file
                        // goes to the failed folder.
                        bool SaveToDBException = false;
                        //if we did not have any errors - attempt to save to DB:
                        if (!resetElements && !productErrors && !orderErrors && !userFieldErrors && !branchErrors)
                        {

                            // With no flag set the document is saved even if it has no lines; a
                            // file holding only the header line reaches Save with no customer or
                            // details set.
                            Console.WriteLine("Didn't have any errors...");
                            try
                            {
                                if (newSDRecord == null)
                                {
                                    Console.WriteLine("Document object is null???");
                                }
                                else
                                {
                                    //save the actual order
                                    Console.WriteLine("Saving document now");
                                    // Save writes the document with all its lines; OrderNo is read
                                    // only after it returns, for the log and results messages.
                                    newSDRecord.Save();
                                    Console.WriteLine("Document saved");
                                }

                                if (bMoveFilesToHistory)
                                {
                                    if (type.Equals("quote"))
                                    {
                                        Console.WriteLine("Quote " + newSDRecord.OrderNo + " was added to Sage Evolution");
                                    }
                                    else if (type.Equals("order"))
                                    {
                                        Console.WriteLine("Order " + newSDRecord.OrderNo + " was added to Sage Evolution");
                                    }
                                    else if (type.Equals("retail"))
                                    {
                                        Console.WriteLine("Retail order " + newSDRecord.OrderNo + " was added to Sage Evolution");
                                    }
                                    else
                                    {
                                        Console.WriteLine("Credit Note " + newSDRecord.OrderNo + " was added to Sage Evolution");
                                    }
                                }

                                if (!isException)
                                {

                                    // Delete Existing processed file with the same name (to avoid error message "File Already Exists")
                                    if (File.Exists(successDirectoryPath + file.Split(Path.DirectorySeparatorChar)[file.Split(Path.DirectorySeparatorChar).Length - 1]))
                                    {
                                        // File.Move will not overwrite, so an older file of the
                                        // same name in the success folder is removed first.
                                        // Without this, a reused file name would throw after the
                                        // document was already saved and send the file down the
                                        // failure path.
                                        File.Delete(successDirectoryPath + file.Split(Path.DirectorySeparatorChar)[file.Split(Path.DirectorySeparatorChar).Length - 1]);
                                    }

                                    // Delete Existing result response file with the same name (to avoid error message "File Already Exists")
                                    if (File.Exists(successDirectoryPath + file.Split(Path.DirectorySeparatorChar)[file.Split(Path.DirectorySeparatorChar).Length - 1] + "Results.txt"))
                                    {
                                        File.Delete(successDirectoryPath + file.Split(Path.DirectorySeparatorChar)[file.Split(Path.DirectorySeparatorChar).Length - 1] + "Results.txt");
                                    }
                                    // Move processed file to the correct directory
                                    System.IO.File.Move(file, successDirectoryPath + file.Split(Path.DirectorySeparatorChar)[file.Split(Path.DirectorySeparatorChar).Length - 1]);
                                }

                                // Create Result Response File in the POST directory - same FileName + Results.txt
                                using (StreamWriter outputFile = File.CreateText(successDirectoryPath + file.Split(Path.DirectorySeparatorChar)[file.Split(Path.DirectorySeparatorChar).Length - 1] + "Results.txt"))
                                {
                                    // The results file is the input file name with Results.txt
                                    // appended, e.g. ExportOrder.csv gives
                                    // ExportOrder.csvResults.txt, and holds one line with the new
                                    // document number.
                                    if (type.Equals("quote"))
                                    {
                                        outputFile.WriteLine("Quote " + newSDRecord.OrderNo + " was added to Sage Evolution");
                                    }
                                    else if (type.Equals("order"))
                                    {
                                        outputFile.WriteLine("Order " + newSDRecord.OrderNo + " was added to Sage Evolution");
                                    }
                                    else if (type.Equals("retail"))
                                    {
                                        outputFile.WriteLine("Retail order " + newSDRecord.OrderNo + " was added to Sage Evolution");
                                    }
                                    else
                                    {
                                        outputFile.WriteLine("Credit Note " + newSDRecord.OrderNo + " was added to Sage Evolution");
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // Any exception from the save, the file move or the results file
                                // lands here, including one thrown after Save has already written
                                // the document.
                                SaveToDBException = true;
                                // The exception (message and stack trace) and the base stack
                                // trace are appended so the error file keeps the earlier
                                // validation text as well.
                                error += "\r\n" + e.ToString();
                                error += "\r\n" + e.Source.ToString();
                                error += "\r\n" + e.GetBaseException().StackTrace.ToString();

                                // On either of these messages the process exits with code 1
                                // without moving the file, so it stays in DirectoryLoc under its
                                // Export name and is read again on the next run, along with any
                                // files this run had not reached.
                                const string Timeout = @"The timeout period elapsed prior to completion of the operation";
                                const string Deadlock = @"deadlocked on lock";
                                //we exit here because the order could have been saved, but it did not return properly.
                                if (error.Contains(Timeout))
                                {
                                    //this is an error that we need to retry
                                    Console.WriteLine("The timeout period elapsed prior to completion of the operation: " + error);
                                    Environment.Exit(1);
                                }
                                else if (error.Contains(Deadlock))
                                {
                                    Console.WriteLine("deadlocked on lock: " + error);
                                    Environment.Exit(1);
                                }
                            }
                        }
                        #endregion

                        #region "Some errors were present"
                        else
                        {
                            Console.WriteLine("Some errors were present...");
                            // resetElements is printed under the name CustomerError in this
                            // summary.
                            Console.WriteLine(String.Format("ProductError: {0} \nOrderError: {1} \nCustomerError: {2} \nuserFieldsError: {3} \nBranchError: {4}", productErrors, orderErrors, resetElements, userFieldErrors, branchErrors));
                            SaveToDBException = true; // sets to true so it moves failed file
                        }

                        // Reached both for a validation failure and for a save exception that did
                        // not end the process.
                        if (SaveToDBException)
                        {
                            #region "We did have some form of errors"

                            if (bMoveFilesToHistory)
                            {
                                Console.WriteLine("Failed to process:  " + file);
                            }
                            // When the error holds this SQL timeout text the file is neither moved
                            // nor given an error file, so it stays in place for a later run.
                            const string Timeout = @"System.Data.SqlClient.SqlException: Execution Timeout Expired.The timeout period elapsed prior to completion of the operation or the server is not responding";
                            if (!error.Contains(Timeout))
                            {
                                // The error file is the input file name with Error.txt appended,
                                // placed in the failed folder: ExportOrder.csv gives
                                // ExportOrder.csvError.txt.
                                string errorFile = failedDirectoryPath + file.Split(Path.DirectorySeparatorChar)[file.Split(Path.DirectorySeparatorChar).Length - 1] + "Error.txt";

                                if (!isException)
                                {

                                    // Delete Existing processed file with the same name (to avoid error message "File Already Exists")
                                    if (File.Exists(failedDirectoryPath + file.Split(Path.DirectorySeparatorChar)[file.Split(Path.DirectorySeparatorChar).Length - 1]))
                                    {
                                        // As on the success path, File.Move will not overwrite, so
                                        // a same-named file left by an earlier failure is removed
                                        // first.
                                        File.Delete(failedDirectoryPath + file.Split(Path.DirectorySeparatorChar)[file.Split(Path.DirectorySeparatorChar).Length - 1]);
                                    }

                                    // Delete Existing error file with the same name (to avoid error message "File Already Exists")
                                    if (File.Exists(successDirectoryPath + file.Split(Path.DirectorySeparatorChar)[file.Split(Path.DirectorySeparatorChar).Length - 1] + "Error.txt"))
                                    {
                                        File.Delete(successDirectoryPath + file.Split(Path.DirectorySeparatorChar)[file.Split(Path.DirectorySeparatorChar).Length - 1] + "Error.txt");
                                    }

                                    // Move processed file to the correct error directory
                                    File.Move(file, failedDirectoryPath + file.Split(Path.DirectorySeparatorChar)[file.Split(Path.DirectorySeparatorChar).Length - 1]);
                                }
                                // Create Error Response File in the POST directory - same FileName + Error.txt
                                using (StreamWriter outputFile = File.CreateText(errorFile))
                                {
                                    // The error file starts with a fixed failure line followed by
                                    // the accumulated error text; File.CreateText replaces any
                                    // older error file of that name.
                                    outputFile.WriteLine("Failed to save order to Evolution.\r\n" + error);
                                }
                            }
                            continue;
                        }
                        #endregion
                        #endregion // end of saving to DB
                    }
                }
            }
            Console.WriteLine("Done proccessing orders");
        }

        /// <summary>
        /// Opens the executable's own configuration file, writes it back in Modified mode,
        /// refreshes appSettings and then reads six keys from the opened copy. The settings indexer
        /// gives null for an absent key, so its .Value access throws and construction stops.
        /// </summary>
        private void InitializeValues()
        {
            Console.WriteLine("Initializing values...");
            var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var settings = configFile.AppSettings.Settings;
            configFile.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection(configFile.AppSettings.SectionInformation.Name);

            DirectoryLoc = settings["DirectoryLoc"].Value;
            ConnectionString = settings["ConnectionString"].Value;
            CommonConnectionString = settings["CommonConnectionString"].Value;
            EvolutionSDKVersion = settings["EvolutionSDKVersion"].Value;
            serialNum = settings["serialNum"].Value;
            authkey = settings["authKey"].Value;
        }

        /// <summary>
        /// Returns an empty string for null or empty input, otherwise at most maxLength leading
        /// characters: (abcdef, 4) gives abcd and (ab, 4) gives ab.
        /// </summary>
        public static string TruncateLongString(string str, int maxLength)
        {
            if (String.IsNullOrEmpty(str)) { return ""; }
            return str.Substring(0, Math.Min(str.Length, maxLength));
        }

        /// <summary>
        /// Any exception, from a missing column or from text that is not a number, gives 0.0, so
        /// callers cannot tell a bad cell from a real zero.
        /// </summary>
        private double GetDoubleValueFromCSV(CsvReader csv, string header)
        {
            try
            {
                return csv.GetField<Double>(header);
            }
            catch (Exception)
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Same pattern for whole numbers: a missing column, abc or 12.5 all give 0.
        /// </summary>
        private int GetIntValueFromCSV(CsvReader csv, string header)
        {
            try
            {
                return csv.GetField<int>(header);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// A missing column gives an empty string, so callers can compare against "" without a null
        /// check for that case.
        /// </summary>
        private string GetFieldValueFromCSV(CsvReader csv, string header)
        {
            try
            {
                return csv.GetField<string>(header);
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Probes by reading the column as text from the current row and treats any exception as
        /// absence, so it only answers correctly after a data row has been read and the header
        /// record is loaded.
        /// </summary>
        private bool CSVContainHeader(CsvReader csv, string header)
        {
            try
            {
                csv.GetField<string>(header);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Loads every DLL from the SDK folder for the given version and then hooks the resolve
        /// redirect for Pastel.Evolution at that folder's Pastel.Evolution.dll; the list of loaded
        /// assemblies printed at the end is for the console only.
        /// </summary>
        private void LoadTheCorrectVersionSDKAssemblies(string version)
        {
            Console.WriteLine("Version received: " + version);
            // The SDK folder is the application base folder, then SDKs, then Pastel.Evolution.
            // plus the version; if it does not exist, the GetFiles call below throws and the
            // program stops before any file is read.
            Console.WriteLine("Path of SDK folder: " + AppDomain.CurrentDomain.BaseDirectory + "SDKs" + Path.DirectorySeparatorChar + "Pastel.Evolution." + version + Path.DirectorySeparatorChar);
            // Read All DLLs in Folder
            string[] dlls = this.GetAllDllsInFolder(AppDomain.CurrentDomain.BaseDirectory + "SDKs" + Path.DirectorySeparatorChar + "Pastel.Evolution." + version + Path.DirectorySeparatorChar);
            Console.WriteLine("After GetAllDllsInFolder...");
            // Load all dlls
            foreach (string d in dlls)
                Assembly.LoadFile(d);
            Console.WriteLine("After for each of loadFile...");

            // Redirect classnames
            RedirectAssembly("Pastel.Evolution", new Version(ConvertToVersionFormat(version)), "86ac4c1500a3756", AppDomain.CurrentDomain.BaseDirectory + "SDKs" + Path.DirectorySeparatorChar + "Pastel.Evolution." + version + Path.DirectorySeparatorChar + "Pastel.Evolution.dll");
            // The redirect set up above only acts when a later load of Pastel.Evolution fails on
            // its own, and it asks for the version built by ConvertToVersionFormat.
            Console.WriteLine("After redirect assembly...");
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            Console.WriteLine("List of assemblies loaded in current appdomain:");
            foreach (Assembly a in assemblies)
            {
                Console.WriteLine(a.ToString());
            }
        }

        // Method to rename Files
        static void RenameFiles(string directory, string[] filesToRename)
        {
            // Each existing file gets a renamed_ prefix in the same folder. File.Move throws if
            // that name is already taken, which is why the old renamed_ copies are deleted first;
            // missing files and a missing folder are only logged.
            if (Directory.Exists(directory))
            {
                foreach (var fileName in filesToRename)
                {
                    string filePath = Path.Combine(directory, fileName);

                    if (File.Exists(filePath))
                    {
                        string newFilePath = Path.Combine(directory, "renamed_" + fileName);
                        File.Move(filePath, newFilePath);
                    }
                    else
                    {
                        Console.WriteLine($"File '{fileName}' does not exist in directory '{directory}'.");
                    }
                }
            }
            else
            {
                Console.WriteLine($"Directory '{directory}' does not exist.");
            }
        }

        /// <summary>
        /// Runs three steps whose order matters: old renamed_ backups are deleted, the current
        /// Pastel.Evolution and Pastel.Evolution.Common DLLs are renamed to renamed_ names, and
        /// every file from the version's SDK folder is copied into the application folder,
        /// overwriting same-named files. On a second run the delete clears the first run's backups
        /// so the rename can go ahead.
        /// </summary>
        private void ReplaceTheCorrectVersionSDKFiles(string version)
        {
            Console.WriteLine("Starting deleting and copying files...");

            // The same two names feed both DeleteFiles, which adds the renamed_ prefix itself, and
            // RenameFiles.
            string[] filesToDelete = { "Pastel.Evolution.dll", "Pastel.Evolution.Common.dll" };

            // Delete Files
            DeleteFiles(AppDomain.CurrentDomain.BaseDirectory, filesToDelete);
            Console.WriteLine("Done deleting files...");

            // Rename Orginal files in Root folder
            RenameFiles(AppDomain.CurrentDomain.BaseDirectory, filesToDelete);
            Console.WriteLine("Done renaming files...");

            // Copy Files from Folder SDK to Root folder
            CopyFiles(AppDomain.CurrentDomain.BaseDirectory + "SDKs" + Path.DirectorySeparatorChar + "Pastel.Evolution." + version + Path.DirectorySeparatorChar, AppDomain.CurrentDomain.BaseDirectory);           
            Console.WriteLine("Done copying files...");
        }

        // Method to delete Files
        private static void DeleteFiles(string directory, string[] filesToDelete)
        {
            // Deletes the renamed_ form of each name, the backups from an earlier run, not the
            // live files; the log line for a missing file prints the name without its prefix.
            if (Directory.Exists(directory))
            {
                foreach (var fileNameToDelete in filesToDelete)
                {
                    string filePath = Path.Combine(directory, "renamed_" + fileNameToDelete);

                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                    else
                    {
                        Console.WriteLine($"File '{fileNameToDelete}' does not exist in directory '{directory}'.");
                    }
                }
            }
            else
            {
                Console.WriteLine($"Directory '{directory}' does not exist.");
            }
        }

        static void CopyFiles(string sourceDirectory, string destinationDirectory)
        {
            // Copies only the files directly in the source folder, overwriting same-named files
            // and creating the destination if needed; a missing source folder is only logged and
            // nothing is copied.
            if (Directory.Exists(sourceDirectory))
            {
                if (!Directory.Exists(destinationDirectory))
                {
                    Directory.CreateDirectory(destinationDirectory);
                }

                string[] files = Directory.GetFiles(sourceDirectory);

                foreach (string sourceFile in files)
                {
                    string fileName = Path.GetFileName(sourceFile);
                    string destinationFile = Path.Combine(destinationDirectory, fileName);

                    File.Copy(sourceFile, destinationFile, true);
                }
            }
            else
            {
                Console.WriteLine($"Source directory '{sourceDirectory}' does not exist.");
            }
        }


        private static string ConvertToVersionFormat(string version)
        {
            // Parse the version string into numeric parts
            string[] parts = version.Split('.');
            int major = 0, minor = 0, build = 0, revision = 0;

            if (parts.Length >= 1) int.TryParse(parts[0], out major);
            if (parts.Length >= 2) int.TryParse(parts[1], out minor);
            if (parts.Length >= 3) int.TryParse(parts[2], out build);
            if (parts.Length >= 4) int.TryParse(parts[3], out revision);

            // Return the version in 6.20.400.54393 format
            return $"{major}.{minor}.{build}.{revision}";
        }

        /// <summary>
        /// Returns the full paths of the .dll files directly in the folder, without searching
        /// subfolders; a missing folder makes Directory.GetFiles throw.
        /// </summary>
        private string[] GetAllDllsInFolder ( string location )
        {
            Console.WriteLine("Location received in GetAllDllsInFolder: " + location);
            return Directory.GetFiles (location, "*.dll");

        }

        /// <summary>
        /// Registers a one-shot AssemblyResolve handler. The runtime raises that event only when it
        /// cannot load an assembly by itself; the handler ignores every name except shortName, and
        /// for a match rewrites the requested name with the given version, token, invariant culture
        /// and code base before loading it.
        /// </summary>
        public static void RedirectAssembly ( string shortName, Version targetVersion, string publicKeyToken, string location )
        {
            // handler is declared first and assigned afterwards so the delegate can refer to
            // itself when it unsubscribes.
            ResolveEventHandler handler = null;

            handler = delegate ( object sender, ResolveEventArgs args )
            {
                // Use latest strong name & version when trying to load SDK assemblies
                var requestedAssembly = new AssemblyName(args.Name);
                // Returning null for any other assembly leaves its resolution to other handlers or
                // to the normal load failure.
                if (requestedAssembly.Name != shortName)
                    return null;

                Console.WriteLine( "Redirecting assembly load of " + args.Name
                                + ",\tloaded by " + (args.RequestingAssembly == null ? "(unknown)" : args.RequestingAssembly.FullName));

                requestedAssembly.CodeBase = location;

                requestedAssembly.Version = targetVersion;

                requestedAssembly.SetPublicKeyToken(Encoding.ASCII.GetBytes(publicKeyToken));
                requestedAssembly.CultureInfo = CultureInfo.InvariantCulture;

                // The handler removes itself before loading, so it runs at most once per
                // RedirectAssembly call, and the Assembly.Load below cannot enter it again if that
                // load also needs resolving.
                AppDomain.CurrentDomain.AssemblyResolve -= handler;

                return Assembly.Load(requestedAssembly);
            };

            AppDomain.CurrentDomain.AssemblyResolve += handler;
        }
    }
}
