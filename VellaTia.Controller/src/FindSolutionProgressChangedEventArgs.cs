using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace VellaTia.Controller
{
	/// <summary>
	/// Provides data for the <see cref="FenreLia.FindSolutionsAsync"/> event.
	/// </summary>
	public class FindSolutionProgressChangedEventArgs : ProgressChangedEventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="FindSolutionProgressChangedEventArgs"/> class. 
		/// </summary>
		/// <param name="progressPercentage">An integer representing the percentage of completion for this task.</param>
		/// <param name="eventDetails">A string object that hold additional information about the current <see cref="FenreLia"/> Progress.</param>
		/// <param name="foundDocuments">A dictionary of Potential solutions, which is built until 100%.</param>
		/// <param name="state">A user-supplied token identifying the top level invocation of the <see cref="FenreLia.FindSolutions"/> method.</param>
		public FindSolutionProgressChangedEventArgs(int progressPercentage, string eventDetails, Dictionary<string, List<object>> foundDocuments, object state)
			: base(progressPercentage, state)
		{
			// Stored by reference; during a running search the dictionary may still be filled
			// after this event is raised, so handlers should not expect it to stay unchanged.
			FoundDocuments = foundDocuments;
			EventDetails = eventDetails;
			// Same object as UserState from the base class, so handlers can match progress and
			// completion events for one search by comparing this token.
			TaskId = state;
		}

		/// <summary>
		/// Gets the partial list of found solutions associated with the product.
		/// </summary>
		public Dictionary<string, List<object>> FoundDocuments
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets additional information about the current progress.
		/// </summary>
		public string EventDetails
		{
			// May be null or empty; nothing here checks it.
			get;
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
