using System;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace NationalInstruments.Internal
{
  public class NIAssemblyInfo
  {
      public const int MajorVersion = 25;
      public const int MinorVersion = 3;
      public const int UpdateVersion = 0;
      public const int BuildVersion = 10044;
      public const string Version =  "25.3.0.10044";
      public const string ProductVersionString = "2017";
      public const string Product = "NI USI";             
      public const string Copyright = "Copyright (C) 2025 National Instruments Corporation.  All rights reserved.\0";
      public const string Company = "National Instruments Corporation\0";
  }
}
