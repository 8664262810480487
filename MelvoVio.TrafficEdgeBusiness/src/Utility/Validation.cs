using System;
using System.Text.RegularExpressions;

namespace MelvoVio.TrafficEdgeBusiness.Utility
{
   public sealed class Validation 
   {
      private Validation()
      {
      }


      /// <summary>
      /// Determines if given email conforms to to the format 
      /// "X@Y.Z" where X only contains alphanumerals, underscores, "-" and ".",
      /// Y is one or more alphanumeric or "-" labels (or a bracketed IP prefix),
      /// and Z is 2 to 4 letters or 1 to 3 digits.
      /// </summary>
      /// <param name="inputEmail">Email address which needs validation</param>
      /// <returns>returns true if input is valid, returns false in all other circumstances</returns>
      public static bool IsEmailValid(String inputEmail)
      {
         // Null becomes empty, which the pattern rejects, so null returns false.
         inputEmail = inputEmail + "";
         String strRegex = @"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$";
         Regex expressionRegex = new Regex(strRegex);
         return expressionRegex.IsMatch(inputEmail);
      }

   }
}
