// A stand-in for the Sage Evolution SDK: sales orders, quotations and credit notes with their
// lines, saved to the company database in one transaction.
using System;
using System.Collections.Generic;

namespace Pastel.Evolution
{
    public enum TaxMode { Inclusive, Exclusive }

    public class OrderDetail
    {
        private Warehouse warehouse;

        public TaxMode? TaxMode { get; set; }
        public string Note { get; set; }
        public InventoryItem InventoryItem { get; set; }
        public TaxRate TaxType { get; set; }
        public double Quantity { get; set; }
        public double Reserved { get; set; }
        public double ToProcess { get; set; }
        public double UnitSellingPrice { get; set; }
        public Project Project { get; set; }
        public Unit Unit { get; set; }
        public double DiscountPercent { get; set; }
        public GLAccount GLAccount { get; set; }
        public SalesRepresentative Representative { get; set; }

        /// <summary>Reading it back throws when the line's item is not linked to the warehouse.</summary>
        public Warehouse Warehouse
        {
            get
            {
                if (warehouse == null)
                    return null;
                using var connection = DatabaseContext.Open();
                using var command = DatabaseContext.Command(connection, "SELECT COUNT(*) FROM WarehouseItem WHERE WarehouseID = $p0 AND ItemID = $p1", warehouse.ID, InventoryItem?.ID);
                if ((long)command.ExecuteScalar() == 0)
                    throw new Exception("Item '" + InventoryItem?.Code + "' is not linked to warehouse '" + warehouse.Code + "'");
                return warehouse;
            }
            set { warehouse = value; }
        }

        internal Warehouse AssignedWarehouse => warehouse;
    }

    public abstract class SalesDocumentBase
    {
        private readonly string prefix;
        private readonly Dictionary<string, string> userFields = new Dictionary<string, string>();

        protected SalesDocumentBase(string prefix)
        {
            this.prefix = prefix;
        }

        public string OrderNo { get; private set; }
        public Customer Customer { get; set; }
        public Branch Branch { get; set; }
        public string ExternalOrderNo { get; set; }
        public string Description { get; set; }
        public DateTime? OrderDate { get; set; }
        public DateTime? DeliveryDate { get; set; }
        public TaxMode? TaxMode { get; set; }
        public TaxRate TaxType { get; set; }
        public string MessageLine1 { get; set; }
        public string MessageLine2 { get; set; }
        public string MessageLine3 { get; set; }
        public Address DeliverTo { get; set; }
        public Address InvoiceTo { get; set; }
        public Project Project { get; set; }
        public double DiscountPercent { get; set; }
        public SalesRepresentative Representative { get; set; }
        public OrderStatus OrderStatus { get; set; }
        public List<OrderDetail> Detail { get; } = new List<OrderDetail>();

        public void SetUserField(string name, object value)
        {
            using var connection = DatabaseContext.Open();
            using var command = DatabaseContext.Command(connection, "SELECT COUNT(*) FROM UserField WHERE Name = $p0", name);
            if ((long)command.ExecuteScalar() == 0)
                throw new Exception("The user field '" + name + "' is not defined");
            userFields[name] = value?.ToString();
        }

        public void Save()
        {
            using var connection = DatabaseContext.Open();
            using var transaction = connection.BeginTransaction();
            long id = DatabaseContext.Insert(connection, "SalesDocument", new Dictionary<string, object>
            {
                ["Kind"] = GetType().Name, ["CustomerID"] = Customer?.ID, ["BranchID"] = Branch?.ID,
                ["ExternalOrderNo"] = ExternalOrderNo, ["Description"] = Description,
                ["OrderDate"] = OrderDate?.ToString("yyyy-MM-dd"), ["DeliveryDate"] = DeliveryDate?.ToString("yyyy-MM-dd"),
                ["TaxMode"] = TaxMode?.ToString(), ["TaxTypeID"] = TaxType?.ID,
                ["MessageLine1"] = MessageLine1, ["MessageLine2"] = MessageLine2, ["MessageLine3"] = MessageLine3,
                ["DeliverTo"] = DeliverTo?.ToString(), ["InvoiceTo"] = InvoiceTo?.ToString(), ["ProjectID"] = Project?.ID,
                ["DiscountPercent"] = DiscountPercent, ["RepID"] = Representative?.ID, ["OrderStatusID"] = OrderStatus?.ID,
            });
            string orderNo = prefix + id.ToString("D7");
            DatabaseContext.Command(connection, "UPDATE SalesDocument SET OrderNo = $p0 WHERE ID = $p1", orderNo, id).ExecuteNonQuery();
            foreach (OrderDetail line in Detail)
                DatabaseContext.Insert(connection, "SalesDocumentLine", new Dictionary<string, object>
                {
                    ["DocumentID"] = id, ["ItemID"] = line.InventoryItem?.ID, ["WarehouseID"] = line.AssignedWarehouse?.ID,
                    ["TaxMode"] = line.TaxMode?.ToString(), ["TaxTypeID"] = line.TaxType?.ID, ["Note"] = line.Note,
                    ["Quantity"] = line.Quantity, ["Reserved"] = line.Reserved, ["ToProcess"] = line.ToProcess,
                    ["UnitSellingPrice"] = line.UnitSellingPrice, ["ProjectID"] = line.Project?.ID, ["UnitID"] = line.Unit?.ID,
                    ["DiscountPercent"] = line.DiscountPercent, ["GLAccountID"] = line.GLAccount?.ID, ["RepID"] = line.Representative?.ID,
                });
            foreach (var field in userFields)
                DatabaseContext.Insert(connection, "SalesDocumentUserField", new Dictionary<string, object> { ["DocumentID"] = id, ["Name"] = field.Key, ["Value"] = field.Value });
            transaction.Commit();
            OrderNo = orderNo;
        }
    }

    public class SalesOrder : SalesDocumentBase
    {
        public SalesOrder() : base("SO") { }
    }

    public class SalesOrderQuotation : SalesDocumentBase
    {
        public SalesOrderQuotation() : base("QU") { }
    }

    public class CreditNote : SalesDocumentBase
    {
        public CreditNote() : base("CN") { }
    }
}
