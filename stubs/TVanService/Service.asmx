<%-- Stand-in for the T-VAN transmission service that 005's TruyenNhanBusiness calls; its class is built from src/ into bin/. --%>
<%@ WebService Language="C#" Class="TVanService.Service, TVanService" %>
