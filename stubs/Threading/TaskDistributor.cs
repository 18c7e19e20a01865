// Stand-in for the thread helper library's task distributor (Threading.TaskDistributor): the number
// of cores that work may be spread over.
using System;

namespace Threading
{
	public class TaskDistributor
	{
		public static int CoresCount()
		{
			return Environment.ProcessorCount;
		}
	}
}
