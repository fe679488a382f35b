// A stand-in for the Sage Evolution SDK: the records that the importer looks up by id or code.
using System;
using System.Collections.Generic;

namespace Pastel.Evolution
{
    /// <summary>One row of the company database, loaded by id or code; a missing row throws.</summary>
    public abstract class Lookup
    {
        private readonly Dictionary<string, object> row = new Dictionary<string, object>();

        protected Lookup(string table, string column, object key)
        {
            using var connection = DatabaseContext.Open();
            using var reader = DatabaseContext.Command(connection, "SELECT * FROM " + table + " WHERE " + column + " = $p0", key).ExecuteReader();
            if (!reader.Read())
                throw new Exception(table + " with " + column + " '" + key + "' does not exist");
            for (int i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            ID = Convert.ToInt32(row["ID"]);
            Code = Text("Code");
        }

        public int ID { get; }
        public string Code { get; }

        protected string Text(string column) => row[column] as string;
        protected object Value(string column) => row[column];
    }

    public class Address
    {
        public Address(string line1, string line2, string line3, string line4, string line5, string postalCode)
        {
            Line1 = line1; Line2 = line2; Line3 = line3; Line4 = line4; Line5 = line5; PostalCode = postalCode;
        }

        public string Line1 { get; set; }
        public string Line2 { get; set; }
        public string Line3 { get; set; }
        public string Line4 { get; set; }
        public string Line5 { get; set; }
        public string PostalCode { get; set; }

        public override string ToString() => string.Join(Environment.NewLine, Line1, Line2, Line3, Line4, Line5, PostalCode);
    }

    public class DeliveryAddress
    {
        public int ID { get; internal set; }
        public Address Address { get; internal set; }
    }

    public class Customer : Lookup
    {
        public Customer(int id) : this("ID", id) { }
        public Customer(string code) : this("Code", code) { }

        private Customer(string column, object key) : base("Customer", column, key)
        {
            BranchID = Convert.ToInt32(Value("BranchID") ?? 0);
            PhysicalAddress = new Address(Text("Physical1"), Text("Physical2"), Text("Physical3"), Text("Physical4"), Text("Physical5"), Text("PhysicalCode"));
            PostalAddress = new Address(Text("Postal1"), Text("Postal2"), Text("Postal3"), Text("Postal4"), Text("Postal5"), Text("PostalCode"));
            using var connection = DatabaseContext.Open();
            using var reader = DatabaseContext.Command(connection, "SELECT ID, Line1, Line2, Line3, Line4, Line5, PostalCode FROM DeliveryAddress WHERE CustomerID = $p0 ORDER BY ID", ID).ExecuteReader();
            while (reader.Read())
            {
                string Line(int i) => reader.IsDBNull(i) ? null : reader.GetString(i);
                DeliveryAddresses.Add(new DeliveryAddress { ID = reader.GetInt32(0), Address = new Address(Line(1), Line(2), Line(3), Line(4), Line(5), Line(6)) });
            }
        }

        public int BranchID { get; }
        public Address PhysicalAddress { get; }
        public Address PostalAddress { get; }
        public List<DeliveryAddress> DeliveryAddresses { get; } = new List<DeliveryAddress>();
    }

    public class Branch : Lookup
    {
        public Branch(int id) : base("Branch", "ID", id) { }
        public Branch(string code) : base("Branch", "Code", code) { }
    }

    public class InventoryItem : Lookup
    {
        public InventoryItem(int id) : this("ID", id) { }
        public InventoryItem(string code) : this("Code", code) { }

        private InventoryItem(string column, object key) : base("InventoryItem", column, key)
        {
            QtyFree = Convert.ToDouble(Value("QtyFree"));
            if (Value("DefaultSellingUnitID") != null)
                DefaultSellingUnit = new Unit(Convert.ToInt32(Value("DefaultSellingUnitID")));
        }

        public double QtyFree { get; }
        public Unit DefaultSellingUnit { get; }
    }

    public class Unit : Lookup
    {
        public Unit(string code) : base("Unit", "Code", code) { }
        internal Unit(int id) : base("Unit", "ID", id) { }
    }

    public class Warehouse : Lookup
    {
        public Warehouse(string code) : base("Warehouse", "Code", code) { }
    }

    public class TaxRate : Lookup
    {
        public TaxRate(string code) : base("TaxRate", "Code", code) { }
    }

    public class Project : Lookup
    {
        public Project(string code) : base("Project", "Code", code) { }
    }

    public class SalesRepresentative : Lookup
    {
        public SalesRepresentative(string code) : base("SalesRepresentative", "Code", code) { }

        public string Comment1 { get; set; }
    }

    public class OrderStatus : Lookup
    {
        public OrderStatus(string code) : base("OrderStatus", "Code", code) { }
    }

    public class GLAccount : Lookup
    {
        public GLAccount(string code) : base("GLAccount", "Code", code) { }
    }
}
