/*
 * Plain data holders for members, stock items, outbound and inbound records and admin accounts.
 * Their text fields default to empty strings, so reading code can take Length without a null check
 * unless null is assigned later.
 */
using System;
using System.Collections.Generic;

namespace FenvaVo {
  class Member {
    public int Id;
    public string Code = "", Name = "", Dept = "", Phone = "", Note = "";
    public bool Active = true;
    /// <summary>
    /// Without a code only the name shows; Code 07 and Name A give "07 A".
    /// </summary>
    public string Display { get { return Code.Length > 0 ? Code + " " + Name : Name; } }
  }

  class Item {
    public int Id;
    public string Name = "", Spec = "", Unit = "", Barcode = "", Note = "";
    public decimal? Price;
    public int Stock;
    // The text the outbound and inbound combo boxes show.
    public override string ToString() {
      string s = Name;
      if (Spec.Length > 0) s += " " + Spec;
      if (Barcode.Length > 0) s += " [" + Barcode + "]";
      return s;
    }
  }

  class OutLine {
    public int ItemId, Qty;
    public string ItemName = "", Spec = "", Unit = "";
    public decimal? Price;
    /// <summary>
    /// Null when the line has no price; otherwise, for example, price 2.5 and Qty 4 give 10.0.
    /// </summary>
    public decimal? Amount { get { return Price.HasValue ? Price.Value * Qty : (decimal?)null; } }
  }

  class OutRecord {
    public int Id, MemberId;
    public DateTime Time;
    public string MemberName = "", Note = "";
    public decimal? Total;
    public List<OutLine> Lines = new List<OutLine>();
  }

  class InRecord {
    public int Id, ItemId, Qty;
    public DateTime Time;
    public string ItemName = "", Note = "", Supplier = "";
    public decimal? Price;
  }

  class AdminUser {
    public int Id;
    public string Username = "", Salt = "", Hash = "";
    public DateTime CreatedAt;
  }
}
