/*
 * Describes the JSON replies of the license activation and user feedback web services as classes
 * RestSharp can fill. DeserializeAs maps each reply field name to a property. The static methods
 * take a license id, or a feedback category, text and extra data, for the license check and the
 * feedback calls.
 */
using System;
using System.Runtime.CompilerServices;
using RestSharp;
using RestSharp.Deserializers;

namespace ValmeTec.Utils
{
   public class ValmeTecWebClient
   {
      /// <summary>
      /// Internal representation of response from license validation webservice
      /// </summary>
      public class ActivateLicenseResponse
      {
         /// <summary>
         /// Stays zero when the reply has no resultCode field, since RestSharp leaves unmatched
         /// properties at their default.
         /// </summary>
         private int resultCode;

         /// <summary>
         /// If non-zero result code indicates failure on activation
         /// </summary>
         [DeserializeAs(Name = "resultCode")]
         public int ResultCode
         {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
               return resultCode;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
               resultCode = value;
            }
         }
      }

      /// <summary>
      /// Internal representation of response from user feedback webservice
      /// </summary>
      public class UserFeedbackAddResponse
      {
         private int code;

         /// <summary>
         /// Filled from the reply's "code" field, and like ResultCode it stays zero when that field
         /// is absent.
         /// </summary>
         [DeserializeAs(Name = "code")]
         public int Code
         {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
               return code;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
               code = value;
            }
         }
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public static void EnsureActiveLicense(Guid licenseId)
      {
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public static void SubmitUserFeedback(string category, string messageText, string extraInfo)
      {
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public static void CopyUserFeedbackToClipboard(string category, string messageText, JsonObject extraInfo)
      {
      }
   }
}
