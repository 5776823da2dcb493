/*
 * Combines people-search results from a calendar source and a conference-system source into one
 * suggestion list ordered by display name. Callers register each source's search delegate and type
 * through the two Setup methods before calling GetSuggestions. The registered types decide whether
 * the conference search runs at all. When no results come back and the search text looks like an
 * email address, that text is returned as the only suggestion.
 */
using Galvitia.Service.Data;
using Galvitia.State.Enum;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GalbeLix.Service.Interface;

namespace GalbeLix.Service
{
	public class SearchSuggestionProvider : ISuggestionProvider
	{
		private static SearchSuggestionProvider _instance;

		/// <summary>
		/// Creates one shared instance on first read and returns that same instance afterwards.
		/// </summary>
		public static SearchSuggestionProvider Default
		{
			get
			{
				if (_instance == null)
				{
					_instance = new SearchSuggestionProvider();
				}
				return _instance;
			}
		}
	
		/// <summary>
		/// Each delegate stays null until its Setup method runs, and a null delegate adds no
		/// results.
		/// </summary>
		private Func<string, IEnumerable<SearchUserData>> _calendarSearchAction;
		private Func<string, IEnumerable<SearchUserData>> _conferenceSearchAction;

		private CalendarProviderType _calendarProvier;
		private ConferenceSystemType _conferenceSystem;

		public void SetupCalendarSearch(Func<string, IEnumerable<SearchUserData>> searchAction, CalendarProviderType calendarProvider)
		{
			_calendarSearchAction = searchAction;
			_calendarProvier = calendarProvider;
		}
		public void SetupThirdPartySearch(Func<string, IEnumerable<SearchUserData>> searchAction, ConferenceSystemType conferenceSystem)
		{
			_conferenceSearchAction = searchAction;
			_conferenceSystem = conferenceSystem;
		}

		public IEnumerable<SearchUserData> GetSuggestions(string search)
		{
			// Blank or whitespace-only input returns null rather than an empty sequence.
			if (string.IsNullOrWhiteSpace(search)) { return null; }

			IEnumerable<SearchUserData> calendarUserData = _calendarSearchAction?.Invoke(search);

			// For these two pairings only the calendar search runs, and the conference delegate is
			// never called.
			if (_calendarProvier == CalendarProviderType.ActiveDirectory
				&& _conferenceSystem == ConferenceSystemType.PexipDirectory)
			{
				return FallbackSuggestions(search, calendarUserData).OrderBy(r => r.DisplayName);
			}
		   
			if (_calendarProvier == CalendarProviderType.EWS
			 && _conferenceSystem == ConferenceSystemType.ActiveDirectory)
			{
			   return FallbackSuggestions(search, calendarUserData).OrderBy(r => r.DisplayName);
			}

			var conferenceResult = _conferenceSearchAction?.Invoke(search);

			// Calendar results come first in the concatenation, so when both sources return the
			// same Email, GroupBy keeps the calendar entry.
			return FallbackSuggestions(search,
					(calendarUserData ?? Enumerable.Empty<SearchUserData>()).Concat(conferenceResult ?? Enumerable.Empty<SearchUserData>())
													.GroupBy(r => r.Email)
													.Select(r => r.First()))
													.OrderBy(r => r.DisplayName);
		}

		private IEnumerable<SearchUserData> FallbackSuggestions(string search, IEnumerable<SearchUserData> items)
		{
			if (items == null)
			{
			   items = Enumerable.Empty<SearchUserData>();
			}
			if (!items.Any()
			  && search.Length > 4
			  && _emailRegex.IsMatch(search))
			{
				return new List<SearchUserData>()
				{
					new SearchUserData()
					{
						Id = search,
						DisplayName = search,
						Email = search
					}
				};
			}
			return items;
		}

		/// <summary>
		/// The match ignores case, and \A and \Z require the whole string to fit the pattern.
		/// </summary>
		Regex _emailRegex = new Regex(@"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z", RegexOptions.IgnoreCase);
	}
}
