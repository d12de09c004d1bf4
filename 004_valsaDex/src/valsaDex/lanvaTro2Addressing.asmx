<%@ WebService Language="C#" CodeBehind="lanvaTro2Addressing.asmx.cs" Class="valsaDex.lanvaTro2Addressing" %>
