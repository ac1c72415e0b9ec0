/*
 * Holds one classified argument: its identity, whether it is dropped for preprocessing, the flag
 * text, its value and the toolchain.
 */
using System;

namespace BelraVex.ObmeRix.CLMonitoring
{
	public class CompilerArgument
	{
		public readonly ArgumentIdentity Identify;
		public readonly Boolean RemoveForPreprocessing;
		public readonly String Flag;
		public readonly String Parameter;
		public readonly CLMonitoringPreprocessor Preprocessor;

		public CompilerArgument(CLMonitoringPreprocessor preprocessor, ArgumentIdentity identify, Boolean removeForPreprocessing, String flag, String parameter)
		{
			this.Identify = identify;
			this.RemoveForPreprocessing = removeForPreprocessing;
			this.Flag = flag;
			// For GCC and Clang include flags, backslashes in the value become forward slashes.
			this.Parameter = (identify == ArgumentIdentity.IncludeFlag &&
				(preprocessor == CLMonitoringPreprocessor.GCC ||
				 preprocessor == CLMonitoringPreprocessor.CLANG)) ? parameter?.Replace('\\', '/') : parameter;
			this.Preprocessor = preprocessor;
		}

		public CompilerArgument(CLMonitoringPreprocessor preprocessor, ArgumentIdentity identify, Boolean removeForPreprocessing, String flag)
			: this(preprocessor, identify, removeForPreprocessing, flag, string.Empty)
		{ }
	}

}
