using System;
using System.Collections.Generic;
using System.Linq;

namespace Dradetor.API
{
	public class Repo
	{
		/// <summary>Imports CSV file as a job.</summary>
		public static JobImportResult ImportJob(string file, EImportJob flags = EImportJob.None)
		{
			// Failures inside the import are handled by Act.Try. The result reports OK and the ID.
			return new JobImportResult (Act.Try(() => NewJob.ImportJob(file, (ENewJob)flags)));
		}

		/// <summary>Imports a collection of parts given the set of files.</summary>
		/// <param name="files">Collection of parts</param>
		public static bool AddParts(string[] files)
		{
			try
			{
				Act.Try (() => DB.AddParts (files));
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Imports a collection of parts given the set of files, also returns a collection of IDs for corresponding parts imported
		/// </summary>
		/// <param name="files">Collection of parts to import</param>
		/// <param name="partsRMs">PartName as Key and RawMaterial as Value</param>
		/// <returns>Collection of Ids for parts imported to database</returns>
		public static List<Id> AddParts(string[] files, Dictionary<string,string>partsRMs = null)
		{
			List<Id> partIds = null;
			try
			{
				Act.Try(
					() =>
					{
						var pRMs = new Dictionary<string,Dradetor.RawMaterial>();	
						foreach(var kvp in partsRMs ?? new Dictionary<string,string>())
						{
							Dradetor.RawMaterial rm = Dradetor.RawMaterial.Find(kvp.Value);
							// A duplicate part name throws and makes the whole call return null.
							// An unknown raw material maps to null.
							pRMs.Add(kvp.Key, rm);
						}
               var ids = DB.AddParts(files, pRMs);
						// Parts that were named but not newly imported are added by looking them
						// up, so existing parts still return their IDs.
						foreach(var fileName in pRMs.Select(x=>x.Key))
						{
							if(!ids.Select(x=>x.Item2).ContainsIC(fileName))
							{
								var prt = DB.FetchOne<Dradetor.Part>(fileName);
								if(prt != null)
									ids.Add((prt.ID,prt.Name));
							}
						}
						partIds = ids.Select(x=>x.Item1).ToList();
					}
				);
				return partIds;
			}
			catch
			{
				return null;
			}
		}

		public static IEnumerable<Dradetor.RawMaterial> AllRawMaterials => Dradetor.Sheet.RawMaterials;
	}
}
