/*
 * Infers partition start sectors from file signatures found on the disk. For each signature, it
 * pairs every sector where the signature was found with every sector where that signature is
 * expected to sit, and counts how often each difference is a non-negative multiple of 63. The most
 * frequent differences are reported through NotifyFoundPartition as partitions of unknown type,
 * and each gets a status scaled by its count. Progress runs to 80 over the sector pairs, then goes
 * to 99 and 100.
 */
using System;
using System.Collections.Generic;

namespace NetFSTools
{
public class ArtificialPartitionFinder : PartitionFinder
{
	/// <summary>
	/// Upper limit on the number of partitions reported; it also picks which count is the low end
	/// of the status scale.
	/// </summary>
	private UInt32					__MaxPartitions;

	//------------------------------------------------------------------

	public ArtificialPartitionFinder(FSScannerContext Context, UInt32 MaxPartitions, int ReportingPeriod) : base(Context, 4, ReportingPeriod)
	{
		__MaxPartitions				= MaxPartitions;
	}

	//------------------------------------------------------------------


	internal struct		DistancePair : IComparable
	{
		public int			Distance;
		public UInt32		Counter;

		public int CompareTo(Object obj)
		{
			return (int)((DistancePair)obj).Counter - (int)Counter;
		}
	};

	protected override void JobProc(object Params)
	{
		// Counts only signatures that have both found and expected sectors, the same ones the main
		// loop visits; a zero total is never divided by, because the progress call sits inside
		// that loop.
		UInt32		TotalSectors	= 0;

		foreach (int sig in Context.FileSignatureSectors.Keys)
		{
			PooledStorage<UInt32>		Sectors;
			PooledStorage<UInt32>		Placements;
			
			if (Context.FileSignatureSectors.TryGetValue(sig, out Sectors) && 
				Context.FilePlacementSectors.TryGetValue(sig, out Placements))
				TotalSectors += (UInt32)Sectors.Count;
		};

		{
			Dictionary<int, UInt32>			Distances		= new Dictionary<int, UInt32>();

			{
				UInt32							SectorStep		= 0;
			
				foreach (int sig in Context.FileSignatureSectors.Keys)
				{
					PooledStorage<UInt32>		Sectors;
					PooledStorage<UInt32>		Placements;
				
					if (Context.FileSignatureSectors.TryGetValue(sig, out Sectors) && 
						Context.FilePlacementSectors.TryGetValue(sig, out Placements))
					{
						for (int sectorPos=0 ; sectorPos<Sectors.Count ; ++sectorPos)
						{
							for (int placePos=0; placePos<Placements.Count; ++placePos)
							{
								// The unsigned subtraction wraps when the placement lies above the
								// signature sector, and the cast to int then makes the difference
								// negative.
								int		distance		= (int)(Sectors[sectorPos] - Placements[placePos]);

								// Only offsets that are whole multiples of 63 are kept, the usual
								// partition alignment; for example 2016 is 32 × 63. A signature
								// below its placement gives no partition start.
								if (distance >= 0 && distance % 63 == 0)
								{
									if (!Distances.TryGetValue(distance, out UInt32 Value))
										Value = 0;

									Distances[distance] = Value + 1;
								}
							}

							++SectorStep;

							// Maps the sector count onto 0 to 80; with 200 sectors in total, the
							// 100th sector gives 40.
							SetupPercent((SectorStep * 80) / TotalSectors);
						};
					};
				};;

				List<DistancePair>		LDist			= new List<DistancePair>();

				foreach (int dist in Distances.Keys)
				{
					DistancePair			P;
				
					P.Distance				= dist;
					P.Counter				= Distances[dist];
				
					LDist.Add(P);
				};

				LDist.Sort();

				// With no offset found there is no partition to report.
				if (LDist.Count == 0)
				{
					SetupPercent(100);
					return;
				}
				
				SetupPercent(99);

				{
					int						counter			= 0;
					uint					countOfInterest		= (UInt32)LDist.Count;

					if (countOfInterest > __MaxPartitions)
						countOfInterest				= __MaxPartitions;

					// With ten offsets and a limit of 4, the fourth-ranked counter is the minimum
					// of the scale, so only reported partitions span the 0 to 3 range.
					UInt32					minCompounts		= LDist[(int)(countOfInterest-1)].Counter;
					
					UInt32					maxCompounts		= LDist[0].Counter;

					// Each partition is taken to run from its start to the end of the scanned
					// space.
					UInt32					MaxSector			= (UInt32)(Context.Space.Size / Context.SectorSize);

					foreach (DistancePair dp in LDist)
					{
						PartitionInfo		Info	= new PartitionInfo();

						Info.PartitionType			= EPartitionType.UNKPartition;
					
						Info.StartingSector			= (UInt32)dp.Distance;

						// Maps each counter onto a status from 0 to 3; with min 20 and max 50, a
						// counter of 50 gives (30 × 3) / 30 = 3. When all counters are equal, each is the best.
						Info.Status					= maxCompounts == minCompounts ? EPartitionStatus.Good :
							(EPartitionStatus)(((UInt32)(dp.Counter-minCompounts) * 3) / (maxCompounts - minCompounts));
					
						Info.SectorCount			= MaxSector - Info.StartingSector;

						NotifyFoundPartition(Info);

						++counter;

						// Stops once the limit is reached, so at most __MaxPartitions of the
						// sorted offsets are reported.
						if (counter >= __MaxPartitions)
							break;
					};

					SetupPercent(100);
				}
			};
		};
		
	}

	//------------------------------------------------------------------

	public override string AlgorithmName
		{get {return "Artificial partition searching";}}
};

}; // end of namespace NetFSTools
