/*
 * Defines WCF message and data contracts for passing content streams, content references, queries,
 * query batches and a compact binary form of a DataTable. ContentMsg and PXTableData put their
 * metadata in message headers and a stream in the body. Serialize writes a table into a
 * MemoryStream as column type codes and names, then a null-mask section, then the non-null cell
 * values in row-major order. Deserialize reads that same layout back, taking RowCount and
 * ColumnCount from the headers rather than from the stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.IO;
using System.Data;
using Dradetor;
using Snart;
using DBNull = System.DBNull;
using System.Runtime.Serialization;

namespace Dradetor.Net {
	[MessageContract]
	public class ContentMsg {
		public ContentMsg() {
		}
		public ContentMsg(Stream stm, object id, short revision, string url) {
			Id = id;
			Revision = revision;
			Url = url;
			Data = stm;
		}

		[MessageHeader]
		public object Id { get; set; }

		[MessageHeader]
		public short Revision { get; set; }

		[MessageHeader]
		public string Url { get; set; }

		[MessageHeader]
		public string Hash { get; set; }

		[MessageBodyMember]
		public Stream Data { get; set; }
	}
	[MessageContract]
	public class ContentRefMsg {
		[MessageBodyMember]
		public object ID;
		[MessageBodyMember]
		public short Revision;
		[MessageBodyMember]
		public string Url;
		public ContentRefMsg() { }
		public ContentRefMsg(object id, short rev, string url) {
			this.ID = id;
			this.Revision = rev;
			this.Url = url;
		}
		/// <summary>
		/// Joins the three parts with backslashes, so ID 7, revision 3 and url "a.txt" give
		/// "7\3\a.txt".
		/// </summary>
		public string ToS() {
			return string.Format("{0}\\{1}\\{2}", ID, Revision, Url);
		}
		public override string ToString() {
			return ToS();
		}
	}

	[DataContract]
	public class QueryData : IEquatable<QueryData> {
		[DataMember]
		public string S;
		[DataMember]
		public int Flags;
		[DataMember]
		public List<KeyValuePair<string, object>> Args;
		public QueryData() { }
		public QueryData(string s, List<KeyValuePair<string, object>> args) {
			this.S = s;
			this.Args = args;
		}

		/// <summary>
		/// Args lists are compared element by element only when both are non-null; otherwise the
		/// queries are equal only if both Args are null, so a null list and an empty list differ.
		/// </summary>
		public bool Equals(QueryData other) {
			if (other == null)
				return false;
			if (S != other.S)
				return false;
			if (Flags != other.Flags)
				return false;
			if (Args != null && other.Args != null && Args.SequenceEqual(other.Args))
				return true;
			return Args == other.Args;
		}
		public override bool Equals(object obj) {
			return Equals(obj as QueryData);
		}

		/// <summary>
		/// Only S and the non-null argument values feed the hash, not keys or Flags, which still
		/// keeps equal queries hashing alike.
		/// </summary>
		public override int GetHashCode() {
			int h = S.GetHashCode();
			if (Args != null) {
				foreach (var arg in Args) {
					if (arg.Value != null)
						h = ((h * 31) + arg.Value.GetHashCode()); 
				}
			}
			return h;
		}
		/// <summary>
		/// Appends without checking for an existing key and returns the same instance so calls can
		/// be chained.
		/// </summary>
		public QueryData AddArg(string key, object value) {
			if (Args == null)
				Args = new List<KeyValuePair<string, object>>();
			Args.Add(new KeyValuePair<string, object>(key, value));
			return this;
		}
		public override string ToString() {
			return S.PrintQ(Args, false);
		}
	}

	[MessageContract]
	public class QueryMsg {
		[MessageBodyMember]
		public QueryData Q;
		public QueryMsg() { }
		public QueryMsg(QueryData q) {
			Q = q;
		}
	}

	[DataContract]
	public class BatchQuery {
		[DataMember]
		public List<QueryData> Qs;
		public BatchQuery(IEnumerable<QueryData> queries) {
			Qs=new List<QueryData>(queries);
		}
		/// <summary>
		/// Each pair becomes one QueryData, with the key as the query text and the value as its
		/// argument list.
		/// </summary>
		public BatchQuery(IEnumerable<KeyValuePair<string, List<KeyValuePair<string, object>>>> queries)
			: this(queries.Select(x => new QueryData(x.Key, x.Value))) {
		}
	}

	[MessageContract]
	public class BatchQueryMsg {
		[MessageBodyMember]
		public BatchQuery Batch;
		public BatchQueryMsg() { }
		public BatchQueryMsg(IEnumerable<KeyValuePair<string, List<KeyValuePair<string, object>>>> queries) {
			Batch=new BatchQuery(queries);
		}
	}

	[MessageContract]
	public class PXTableData {
		/// <summary>
		/// Serialize leaves these two header values as they are.
		/// </summary>
		public PXTableData() {
			Version=1;
			Compression=0;
		}
		public PXTableData(DataTable dt)
			: this() {
			Serialize(dt);
		}

		[MessageHeader]
		public short Version{get;set;}
		[MessageHeader]
		public int RowCount{get;set;}
		[MessageHeader]
		public short ColumnCount{get;set;}
		[MessageHeader]
		public short Compression{get; set;}
		[MessageBodyMember]
		public Stream Data{get; set;}
		public void Serialize(DataTable dt) {
			Stream stm=Data=new MemoryStream();
			// A null table leaves Data as an empty stream, with RowCount and ColumnCount
			// untouched.
			if (dt==null)
				return;
			RowCount=dt.Rows.Count;
			ColumnCount=(short)dt.Columns.Count;
			try {
				List<TypeCode> types=new List<TypeCode>(ColumnCount);
				// The writer is not disposed, so the MemoryStream in Data stays open for sending.
				BinaryWriter bw=new BinaryWriter(stm);
				for (int iC=0; iC<ColumnCount; iC++) {
					DataColumn c = dt.Columns[iC];
					var t = DataLib.GetTypeCode(c.DataType);
					types.Add(t);
					bw.Write((byte)t);
					bw.Write(c.ColumnName);
				}
				// One bit per cell in row-major order, with 32 cells per int; for example, 3 rows
				// of 12 columns give 36 cells and 2 ints, and row 2, column 7 is cell 31, bit 31
				// of the first int.
				List<int> masks = new List<int>();
				int curr = 0;
				int currBit = 0;
				bool hasNull = false;
				for (int iR = 0; iR < RowCount; iR++) {
					var r=dt.Rows[iR];
					for (int iC = 0; iC < ColumnCount; iC++) {
						if (masks.Count == curr)
							masks.Add(0);

						if (r[iC] != DBNull.Value) {
							masks[curr] |= (1 << currBit);
						} else {
							hasNull = true;
						}

						currBit++;
						if (currBit >= 32) {
							curr++;
							currBit = 0;
						}
					}
				}
				// The sign of the count tells the reader whether masks follow: positive means
				// nulls exist and the masks are written, otherwise they are omitted; an empty
				// table writes 0.
				bw.Write(hasNull ? masks.Count : -masks.Count);
				if (hasNull) {
					for (int i = 0; i < masks.Count; i++)
						bw.Write(masks[i]);
				}
				// Values are written only for non-null cells, so the reader needs the masks to
				// know which cells have bytes.
				for (int iR = 0; iR < RowCount; iR++) {
					var r = dt.Rows[iR];
					for (int iC = 0; iC < ColumnCount; iC++) {
						if (r[iC] != DBNull.Value)
							DataLib.Write(bw, types[iC], r[iC]);
					}
				}
			} finally {
				// Rewinds the stream so the receiver starts reading at the column header.
				Data.Seek(0, SeekOrigin.Begin); 
			}
		}
		public DataTable Deserialize() {
			DataTable rv=new DataTable("Data");

			try {
				Stream stm=Data;
				List<TypeCode> types=new List<TypeCode>(ColumnCount);
				// Disposing the reader also closes Data, so a received table can be read only
				// once.
				using (BinaryReader br = new BinaryReader(stm)) {
					for (int iC=0; iC<ColumnCount; iC++) {
						TypeCode tc = (TypeCode)br.ReadByte();
						types.Add(tc);
						string n=br.ReadString();
						rv.Columns.Add(new DataColumn(n, DataLib.GetCorrespondingType(tc)));
					}
					List<int> masks=new List<int>();
					int count=br.ReadInt32();
					// A count of zero or less means no masks follow and every cell has a stored
					// value.
					bool hasNull = count > 0;
					if (hasNull) {
						for (int i = 0; i < count; i++) {
							masks.Add(br.ReadInt32());
						}
					}
					int curr = 0;
					int currBit = 0;

					for (int iR = 0; iR < RowCount; iR++) {
						var row = rv.NewRow();
						for (int iC = 0; iC < ColumnCount; iC++) {
							if (hasNull) {
								// A clear bit marks a null cell, which consumes no bytes from the
								// stream.
								if ((((masks[curr] >> currBit) & 1) == 1)) {
									row[iC] = DataLib.Read(br, types[iC]);
								} else {
									row[iC] = DBNull.Value;
								}
								currBit++;
								if (currBit >= 32) {
									curr++;
									currBit = 0;
								}

							} else {
								row[iC] = DataLib.Read(br, types[iC]);
							}
						}
						rv.Rows.Add(row);
					}
				}
			} catch { throw; }
			return rv;
		}
	}
}
