using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace VellaTia.Controller
{
	/// <summary>
	/// Provides data for the <see cref="FenreLia.FindSolutions"/> method's FindSolutionsCompleted event.
	/// </summary>
	public class FindSolutionsCompletedEventArgs : AsyncCompletedEventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="FindSolutionsCompletedEventArgs"/> class
		/// containing the potential solutions, any errors that occur during retrieval of the information,
		/// a value indicating whether the operation was canceled, and a user-supplied token.
		/// </summary>
		/// <param name="foundDocuments">A dictionary of solutions of various document types and the layouts of the HDU' that are associated with the upc</param>
		/// <param name="error">Any error that is raised during the call</param>
		/// <param name="cancelled">True if the call to the <see cref="FenreLia.FindSolutionsAsync"/> method is canceled; otherwise, false.</param>
		/// <param name="state">A user-supplied token identifying the top level invocation of the <see cref="FenreLia.FindSolutions"/> method.</param>
		public FindSolutionsCompletedEventArgs(Dictionary<string, List<object>> foundDocuments, Exception error, bool cancelled, object state)
			: base(error, cancelled, state)
		{
			// The dictionary is stored as given, not copied, so later changes by the producer show
			// through this property; null is kept as null.
			FoundDocuments = foundDocuments;
			// TaskId holds the same object as UserState; it is a second name for the token, so the
			// two never differ.
			TaskId = state;
		}

		/// <summary>
		/// Gets the found solutions associated with the product.
		/// </summary>
		public Dictionary<string, List<object>> FoundDocuments
		{
			get;
			// Private setter: the values are fixed once the event is raised, so every handler sees
			// the same result.
			private set;
		}

		/// <summary>
		/// Gets an identifier object that is used to distinguish individual tasks. 
		/// </summary>
		/// <remarks>
		/// FindSolutionsAsync() calls FindSolutions() differently, and FindSolutionsAsync() can be called multiple times by the caller, so the only consistent way to distinguish the instances of the FindSolutions()' call is through a guid which was produced by the FindSolutionsAsync() method.
		/// </remarks>
		public object TaskId
		{
			get;
			private set;
		}
	}
}
