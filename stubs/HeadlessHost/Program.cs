Console.WriteLine("norbeLix headless host");
